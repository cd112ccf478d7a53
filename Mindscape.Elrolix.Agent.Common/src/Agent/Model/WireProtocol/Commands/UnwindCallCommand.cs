namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// EXCEPTION_UNWIND: a function is being unwound by an exception search.
/// </summary>
public class UnwindCallCommand : CommandBase
{
    public UnwindCallCommand(int processId, int threadId, long timestamp, int functionId)
        : base(CommandType.EXCEPTION_UNWIND, processId, threadId, timestamp)
    {
        FunctionId = functionId;
    }

    public int FunctionId { get; }

    protected override string Details => DescribeFunction(FunctionId);
}
