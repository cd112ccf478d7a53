/*
 * Container of statistic groups. Each group is created with its property and cannot be replaced,
 * so callers update the groups in place. Refresh only raises RefreshRequested so that subscribers
 * can update the groups, and it does nothing when nobody is subscribed.
 */
using Mindscape.Elrolix.Agent.Statistics;

namespace Elrolix.Agent.Core.Statistics;

public class AgentStatistics
{
    public CommandStatistics CommandStatistics { get; } = new();
    public ReceiverStatistics ReceiverStatistics { get; } = new();
    public TraceProcessingStatistics TraceStatistics { get; } = new();
    public QueueStatistics QueueStatistics { get; } = new();
    public EnvironmentStatistics EnvironmentStatistics { get; } = new();
    public List<ProcessStatistics> ProcessStatistics { get; } = [];
    public V2CorrelationStatistics CorrelationStatistics { get; } = new();
    public DebugStatistics DebugStatistics { get; } = new();
    
    public event EventHandler? RefreshRequested;
    
    public void Refresh()
    {
        RefreshRequested?.Invoke(this, EventArgs.Empty);
    }
}
