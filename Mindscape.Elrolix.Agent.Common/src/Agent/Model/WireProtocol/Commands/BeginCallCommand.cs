using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// BEGIN_CALL and BEGIN_CALL_WITH_LINE_DETAILS: a function was entered, with the object it was
/// called on, the operation it belongs to (0 = none) and the captured argument values.
/// </summary>
public class BeginCallCommand : CommandBase
{
    private readonly List<VariableInfo> _arguments;

    public BeginCallCommand(CommandType type, int processId, int threadId, long timestamp, int functionId, ulong objectId, ulong operationId, List<VariableInfo> arguments)
        : base(type, processId, threadId, timestamp)
    {
        FunctionId = functionId;
        ObjectId = objectId;
        OperationId = operationId;
        _arguments = arguments;
    }

    public int FunctionId { get; }
    public ulong ObjectId { get; }
    public ulong OperationId { get; }

    /// <summary>
    /// A new call for the trace; the arguments list is the decoded one, not a copy.
    /// </summary>
    public ProfiledMethodCall GetProfiledMethodCall()
    {
        return new ProfiledMethodCall
        {
            FunctionId = FunctionId,
            InstanceId = ObjectId,
            Timestamp = Timestamp,
            Arguments = _arguments,
            HasOperationId = OperationId != 0
        };
    }

    protected override string Details => $"{DescribeFunction(FunctionId)}, object {ObjectId}, operation {OperationId}, {_arguments.Count} argument(s)";
}
