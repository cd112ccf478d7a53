namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// THREAD_START_2: a thread started by another thread of the same process.
/// </summary>
public class ThreadStart2Command : CommandBase
{
    public ThreadStart2Command(int processId, int threadId, long timestamp, int parentThreadId)
        : base(CommandType.THREAD_START_2, processId, threadId, timestamp)
    {
        ParentThreadId = parentThreadId;
    }

    public int ParentThreadId { get; }

    protected override string Details => $"parent thread {ParentThreadId}";
}
