namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// One decoded profiler command. Produced by <see cref="CommandParser"/> and the reusable parser.
/// </summary>
public interface ICommand
{
    CommandType Type { get; }

    int ProcessId { get; }

    int ThreadId { get; }

    /// <summary>
    /// Key of the whole process: the process id.
    /// </summary>
    long UniqueProcessKey { get; }

    /// <summary>
    /// Key of one thread: process id in the high 32 bits, thread id in the low 32 bits.
    /// </summary>
    long UniqueTraceKey { get; }

    /// <summary>
    /// "processId:threadId", used as a log key.
    /// </summary>
    string UniqueTraceKeyAsText { get; }
}
