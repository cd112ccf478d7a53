namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Trace builder and thread counts of one profiled process, with its most used commands and functions.
/// </summary>
public class ProcessStatistics
{
    public ProcessStatistics(int processId)
    {
        ProcessId = processId;
    }

    public int ProcessId { get; set; }
    public long ActiveBuilders { get; set; }
    public long ActiveBuilders_HighWatermark { get; set; }
    public long ActiveThreadCount { get; set; }
    public long ActiveThreadCount_HighWatermark { get; set; }
    public long TotalThreadCount { get; set; }
    public long TotalThreadCount_HighWatermark { get; set; }
    public Dictionary<string, int> CommandCounts { get; set; } = new();
    public Dictionary<string, int> HighUseFunctions { get; set; } = new();
}
