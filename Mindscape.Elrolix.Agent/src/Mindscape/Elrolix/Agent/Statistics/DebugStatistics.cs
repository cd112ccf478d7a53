namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Debug data counters; none are recorded yet.
/// </summary>
public class DebugStatistics
{
}
