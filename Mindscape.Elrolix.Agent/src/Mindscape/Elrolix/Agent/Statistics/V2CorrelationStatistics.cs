/*
 * Plain settable counters with no logic; each value stays 0 until assigned, and no property here
 * is derived from another.
 */
namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Counters of the V2 thread correlation: strategy manager, bundles, flows, fragments and timings.
/// </summary>
public class V2CorrelationStatistics
{
    /// <summary>
    /// The two Current counts each have a _HighWatermark, but nothing in this class keeps a
    /// watermark at or above its count.
    /// </summary>
    public long CurrentExecutionFlowCount { get; set; }
    public long CurrentExecutionFlowCount_HighWatermark { get; set; }
    public long CurrentFragmentCount { get; set; }
    public long CurrentFragmentCount_HighWatermark { get; set; }
    /// <summary>
    /// The StrategyManager_ counters split the processed traces by outcome; nothing here checks
    /// that they add up to TracesProcessed.
    /// </summary>
    public long StrategyManager_TracesProcessed { get; set; }
    public long StrategyManager_TracesDelivered { get; set; }
    public long StrategyManager_TracesFailedToDeliver { get; set; }
    public long StrategyManager_TracesDiscardedByFilter { get; set; }
    public long StrategyManager_TracesDiscardedAsTerminated { get; set; }
    public long StrategyManager_TracesDeliveredToDefaultStrategy { get; set; }
    public long BundlesHandled { get; set; }
    public long BundlesAccepted { get; set; }
    public long BundlesRejectedByFilter { get; set; }
    public long BundlesFailedToParse { get; set; }
    public long BundlesDiscardedDueToMissingInfo { get; set; }
    public long FlowsCompleted { get; set; }
    public long FlowsExpiredDueToTimeout { get; set; }
    public long FlowsExpiredDueToMaximumFragments { get; set; }
    public long FlowsFailedToSolve { get; set; }
    public long FlowsFailedToWrite { get; set; }
    public long FlowsWritten { get; set; }
    public long FragmentsExpiredDueToTimeout { get; set; }
    public long FragmentsEvictedDueToCapacity { get; set; }
    /// <summary>
    /// Times come in Total and Last sets, with a Max for parsing and solving only; their unit is
    /// not stated in this class.
    /// </summary>
    public long TotalFilterTime { get; set; }
    public long LastFilterTime { get; set; }
    public long TotalParsingTime { get; set; }
    public long LastParsingTime { get; set; }
    public long MaxParsingTime { get; set; }
    public long TotalSolvingTime { get; set; }
    public long LastSolvingTime { get; set; }
    public long MaxSolvingTime { get; set; }
    /// <summary>
    /// The averages are stored rather than computed from the totals, so each is only as current as
    /// its last assignment.
    /// </summary>
    public long AverageFilterTime { get; set; }
    public long AverageParsingTime { get; set; }
}
