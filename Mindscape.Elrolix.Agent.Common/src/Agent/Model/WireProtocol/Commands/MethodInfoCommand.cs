/*
 * Carries one function id's class and method name, either of which may be null when the wire
 * string was null; SET_INFO2 reuses it through the protected constructor.
 */
namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// SET_INFO: maps a function id to its class and method name.
/// </summary>
public class MethodInfoCommand : CommandBase
{
    public MethodInfoCommand(int processId, int threadId, long timestamp, int functionId, string? className, string? methodName)
        : this(CommandType.SET_INFO, processId, threadId, timestamp, functionId, className, methodName)
    {
    }

    protected MethodInfoCommand(CommandType type, int processId, int threadId, long timestamp, int functionId, string? className, string? methodName)
        : base(type, processId, threadId, timestamp)
    {
        FunctionId = functionId;
        ClassName = className;
        MethodName = methodName;
    }

    public int FunctionId { get; }
    public string? ClassName { get; }
    public string? MethodName { get; }

    /// <summary>
    /// A null name prints as empty text, for example "function 7 = ::Run".
    /// </summary>
    protected override string Details => $"function {FunctionId} = {ClassName}::{MethodName}";
}
