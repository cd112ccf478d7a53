namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Counts of profiler commands parsed, applied to trace builders and rejected by the builder limit.
/// </summary>
public class CommandStatistics
{
    public long CommandsParsed { get; set; }
    public long CommandsApplied { get; set; }
    public long CommandsRejectedTraceBuilderLimit { get; set; }
}
