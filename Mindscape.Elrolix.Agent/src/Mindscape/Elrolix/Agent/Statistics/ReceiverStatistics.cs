namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Receiver counters; none are recorded yet.
/// </summary>
public class ReceiverStatistics
{
}
