namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// A command that carries nothing but the common header (PROCESS_START, THREAD_START,
/// THREAD_DESTROY, END_OF_TRACE, PROFILER_SAMPLING, DISCARD_TRACE).
/// </summary>
public class HeaderOnlyCommand : CommandBase
{
    public HeaderOnlyCommand(CommandType type, int processId, int threadId, long timestamp)
        : base(type, processId, threadId, timestamp)
    {
    }
}
