namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Trace counts and processing times of the pipeline stages; times are in milliseconds.
/// </summary>
public class TraceProcessingStatistics
{
    public double UpTime { get; set; }
    public long TotalProcessed { get; set; }
    public long PostProcessed { get; set; }
    public long DiscardedBySampling { get; set; }
    public long DiscardedByPostProcessingFilter { get; set; }
    public long DiscardedByProfilerSampling { get; set; }
    public long DiscardedByFilter { get; set; }
    public long DiscardedAsTerminated { get; set; }
    public long TotalThreadCorrelationProcessingTimeInMillis { get; set; }
    public long TotalSamplingTimeInMillis { get; set; }
    public long TotalFilterTimeInMillis { get; set; }
    public long TotalPostProcessingTimeInMillis { get; set; }
    public long TotalThreadDetectionProcessingTimeInMillis { get; set; }

    /// <summary>
    /// Traces removed per filter name, rebuilt on each refresh.
    /// </summary>
    public Dictionary<string, int> FilterCounts { get; } = new();
}
