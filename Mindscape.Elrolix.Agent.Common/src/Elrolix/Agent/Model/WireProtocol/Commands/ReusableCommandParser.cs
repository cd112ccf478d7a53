using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// The parser instance a command consumer keeps: decodes like <see cref="CommandParser"/> and
/// names the functions of call commands through the given resolver (shown by their ToString).
/// </summary>
public class ReusableCommandParser
{
    private readonly MethodNameResolver _resolver;

    public ReusableCommandParser(MethodNameResolver resolver)
    {
        _resolver = resolver;
    }

    /// <summary>
    /// One command, length prefix included; null for short, unknown or malformed input.
    /// </summary>
    public ICommand? Parse(ReadOnlySpan<byte> payload) => CommandParser.Parse(payload, _resolver);
}
