using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// END_CALL: a function returned (or left by a tail call), with its captured return value if any.
/// </summary>
public class EndCallCommand : CommandBase
{
    private readonly VariableInfo? _returnValue;

    public EndCallCommand(int processId, int threadId, long timestamp, int functionId, bool isTail, VariableInfo? returnValue)
        : base(CommandType.END_CALL, processId, threadId, timestamp)
    {
        FunctionId = functionId;
        IsTail = isTail;
        _returnValue = returnValue;
    }

    public int FunctionId { get; }
    public bool IsTail { get; }

    /// <summary>
    /// The decoded return value, or null when none was captured.
    /// </summary>
    public VariableInfo? GetBinaryReturnValue() => _returnValue;

    protected override string Details => $"{DescribeFunction(FunctionId)}{(IsTail ? ", tail" : string.Empty)}{(_returnValue == null ? string.Empty : ", with return value")}";
}
