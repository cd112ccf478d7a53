namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// The common header of every command: type, process id, thread id and the profiler timestamp in
/// ticks (see <see cref="CommandParser"/> for the layout).
/// </summary>
public abstract class CommandBase : ICommand
{
    protected CommandBase(CommandType type, int processId, int threadId, long timestamp)
    {
        Type = type;
        ProcessId = processId;
        ThreadId = threadId;
        Timestamp = timestamp;
    }

    public CommandType Type { get; }
    public int ProcessId { get; }
    public int ThreadId { get; }
    public long Timestamp { get; }

    public long UniqueProcessKey => ProcessId;
    public long UniqueTraceKey => ((long)ProcessId << 32) | (uint)ThreadId;
    public string UniqueTraceKeyAsText => $"{ProcessId}:{ThreadId}";

    /// <summary>
    /// Class and method name of the command's function id, when the parser could resolve them
    /// from a method cache; only shown by ToString.
    /// </summary>
    internal string? ResolvedClassName { get; set; }
    internal string? ResolvedMethodName { get; set; }

    protected string DescribeFunction(int functionId) => ResolvedMethodName == null
        ? $"function {functionId}"
        : $"function {functionId} ({ResolvedClassName}::{ResolvedMethodName})";

    /// <summary>
    /// The command's own fields, appended to the header text by ToString.
    /// </summary>
    protected virtual string Details => string.Empty;

    public override string ToString()
    {
        var details = Details;
        return details.Length == 0
            ? $"{Type} [{UniqueTraceKeyAsText}] @{Timestamp}"
            : $"{Type} [{UniqueTraceKeyAsText}] @{Timestamp}: {details}";
    }
}
