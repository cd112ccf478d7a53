/*
 * A plain holder of pipeline queue counters with no logic of its own, so each value is whatever
 * its owner last assigned.
 */
namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Current length and high watermark of each pipeline queue.
/// </summary>
public class QueueStatistics
{
    /// <summary>
    /// Each of the seven queues has a length and a _HighWatermark property; nothing here relates
    /// the two, and both read 0 until set.
    /// </summary>
    public long ProcessingQueueLength { get; set; }
    public long ProcessingQueueLength_HighWatermark { get; set; }
    public long ThreadDetectionQueueLength { get; set; }
    public long ThreadDetectionQueueLength_HighWatermark { get; set; }
    public long ThreadCorrelationQueueLength { get; set; }
    public long ThreadCorrelationQueueLength_HighWatermark { get; set; }
    public long AsyncCorrelationQueueLength { get; set; }
    public long AsyncCorrelationQueueLength_HighWatermark { get; set; }
    public long PostProcessingQueueLength { get; set; }
    public long PostProcessingQueueLength_HighWatermark { get; set; }
    public long SamplingQueueLength { get; set; }
    public long SamplingQueueLength_HighWatermark { get; set; }
    public long RelayQueueLength { get; set; }
    public long RelayQueueLength_HighWatermark { get; set; }
}
