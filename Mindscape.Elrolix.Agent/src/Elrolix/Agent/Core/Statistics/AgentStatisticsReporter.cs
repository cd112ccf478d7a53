/*
 * Copies counters, timings and queue lengths from the processing pipeline into a statistics
 * object. It keeps watermarks across calls by comparing each new reading with the value already
 * stored in that object. Because of this, passing the same statistics instance on every call lets
 * the peaks accumulate, while a fresh instance restarts them. A failure part way through is logged
 * and leaves the earlier assignments in place. A thread abort is rethrown.
 */
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Microsoft.Extensions.Logging;
using Elrolix.Agent.Core.Trace.PostProcess;

namespace Elrolix.Agent.Core.Statistics;

public sealed class AgentStatisticsReporter(ILogger<AgentStatisticsReporter> logger)
{
    public void Populate(
        AgentStatistics statistics,
        AgentProcessingPipeline pipeline,
        DateTime agentStartTime,
        IDebugDataTransmitter debugDataTransmitter)
    {
        // A null statistics object is ignored silently. The pipeline is not checked, so a null
        // pipeline throws inside the try below and is logged there.
        if (statistics is null)
        {
            return;
        }

        try
        {
            var correlationWorker = pipeline.AsyncCorrelationWorker;
            var strategyManager = pipeline.TraceRouting;

            // The start time is subtracted from DateTime.UtcNow, so it must be a UTC value. A
            // start 90 seconds ago gives an UpTime of 90000.
            statistics.TraceStatistics.UpTime = (DateTime.UtcNow - agentStartTime).TotalMilliseconds;
            statistics.TraceStatistics.TotalProcessed = pipeline.TraceManager.TracesProcessed;
            // The counts of all post-processing workers are summed. An empty worker collection
            // sums to 0.
            statistics.TraceStatistics.PostProcessed = pipeline.PostProcessingWorkers.Sum(w => w.PostProcessed);
            statistics.TraceStatistics.DiscardedBySampling = pipeline.SamplingWorker.DroppedFromSampling;
            statistics.TraceStatistics.DiscardedByPostProcessingFilter = pipeline.PostProcessingWorkers.Sum(w => w.DiscardedByFilter);
            statistics.TraceStatistics.DiscardedByProfilerSampling = pipeline.TraceManager.TracesDiscardedAsProfilerSampled;
            statistics.TraceStatistics.DiscardedByFilter = strategyManager.TracesDiscardedByFilter;
            // Terminated traces can be dropped in two places, the trace manager and the routing
            // stage. Their counts are added, so this figure covers both.
            statistics.TraceStatistics.DiscardedAsTerminated = pipeline.TraceManager.TracesDiscardedAsTerminated + strategyManager.TracesDiscardedAsTerminated;
            statistics.TraceStatistics.TotalThreadCorrelationProcessingTimeInMillis = pipeline.ThreadCorrelationWorker.TotalProcessingTimeInMillis;
            statistics.TraceStatistics.TotalSamplingTimeInMillis = pipeline.SamplingWorker.TotalProcessingTimeInMillis;
            statistics.TraceStatistics.TotalFilterTimeInMillis = pipeline.TraceManager.TotalFilterTimeInMillis;
            statistics.TraceStatistics.TotalPostProcessingTimeInMillis = pipeline.PostProcessingWorkers.Sum(w => w.TotalProcessingTimeInMillis);
            statistics.TraceStatistics.TotalThreadDetectionProcessingTimeInMillis = pipeline.ThreadDetectionWorkers.Sum(w => w.TotalProcessingTimeInMillis);

            statistics.CommandStatistics.CommandsParsed = pipeline.TraceManager.CommandsParsed;
            statistics.CommandStatistics.CommandsApplied = pipeline.TraceManager.CommandsApplied;
            statistics.CommandStatistics.CommandsRejectedTraceBuilderLimit = pipeline.TraceManager.CommandsRejectedTraceBuilderLimit;

            statistics.QueueStatistics.ProcessingQueueLength = pipeline.InboundTraceQueueLength;
            // For the inbound queue, the pipeline's own watermark is compared with the stored one.
            // A peak between calls is therefore kept: stored 40 and pipeline watermark 55 give 55.
            statistics.QueueStatistics.ProcessingQueueLength_HighWatermark =
                Math.Max(pipeline.InboundTraceQueueHighWatermark, statistics.QueueStatistics.ProcessingQueueLength_HighWatermark);
            statistics.QueueStatistics.ThreadDetectionQueueLength = pipeline.ThreadDetectionQueueLength;
            // The other queues compare only the current length with the stored peak. With a stored
            // 40 and a current 12, the result stays 40, and a spike that drains between calls is
            // never recorded.
            statistics.QueueStatistics.ThreadDetectionQueueLength_HighWatermark =
                Math.Max(statistics.QueueStatistics.ThreadDetectionQueueLength, statistics.QueueStatistics.ThreadDetectionQueueLength_HighWatermark);
            statistics.QueueStatistics.ThreadCorrelationQueueLength = pipeline.ThreadCorrelationQueueLength;
            statistics.QueueStatistics.ThreadCorrelationQueueLength_HighWatermark =
                Math.Max(statistics.QueueStatistics.ThreadCorrelationQueueLength, statistics.QueueStatistics.ThreadCorrelationQueueLength_HighWatermark);
            statistics.QueueStatistics.AsyncCorrelationQueueLength = pipeline.AsyncCorrelationQueueLength;
            statistics.QueueStatistics.AsyncCorrelationQueueLength_HighWatermark =
                Math.Max(statistics.QueueStatistics.AsyncCorrelationQueueLength, statistics.QueueStatistics.AsyncCorrelationQueueLength_HighWatermark);
            statistics.QueueStatistics.PostProcessingQueueLength = pipeline.PostProcessingQueueLength;
            statistics.QueueStatistics.PostProcessingQueueLength_HighWatermark =
                Math.Max(statistics.QueueStatistics.PostProcessingQueueLength, statistics.QueueStatistics.PostProcessingQueueLength_HighWatermark);
            statistics.QueueStatistics.SamplingQueueLength = pipeline.SamplingQueueLength;
            statistics.QueueStatistics.SamplingQueueLength_HighWatermark =
                Math.Max(statistics.QueueStatistics.SamplingQueueLength, statistics.QueueStatistics.SamplingQueueLength_HighWatermark);
            statistics.QueueStatistics.RelayQueueLength = pipeline.RelayQueueLength;
            statistics.QueueStatistics.RelayQueueLength_HighWatermark =
                Math.Max(statistics.QueueStatistics.RelayQueueLength, statistics.QueueStatistics.RelayQueueLength_HighWatermark);

            // Working set and free memory are read from the system when the statistics object is
            // asked for them.
            statistics.EnvironmentStatistics.ProcessPrivateWorkingSet_HighWatermark =
                Math.Max(statistics.EnvironmentStatistics.ProcessPrivateWorkingSet, statistics.EnvironmentStatistics.ProcessPrivateWorkingSet_HighWatermark);
            // Free memory keeps the lowest value seen, using Min as the mirror of the working-set
            // high watermark above.
            statistics.EnvironmentStatistics.SystemFreeMemory_LowWatermark =
                Math.Min(statistics.EnvironmentStatistics.SystemFreeMemory, statistics.EnvironmentStatistics.SystemFreeMemory_LowWatermark);

            // This is a live count from the correlation worker. Its high watermark below follows
            // the same current-versus-stored rule as most of the queues.
            statistics.CorrelationStatistics.CurrentExecutionFlowCount = correlationWorker.CurrentExecutionFlowCount;
            statistics.CorrelationStatistics.CurrentExecutionFlowCount_HighWatermark =
                Math.Max(statistics.CorrelationStatistics.CurrentExecutionFlowCount, statistics.CorrelationStatistics.CurrentExecutionFlowCount_HighWatermark);
            // The fragment high watermark below uses the worker's own watermark, like the inbound
            // queue, so peaks between calls are kept.
            statistics.CorrelationStatistics.CurrentFragmentCount = correlationWorker.CurrentFragmentCount;
            statistics.CorrelationStatistics.CurrentFragmentCount_HighWatermark =
                Math.Max(correlationWorker.FragmentCountHighWatermark, statistics.CorrelationStatistics.CurrentFragmentCount_HighWatermark);
            // The routing counters are cumulative totals kept by the routing manager and are
            // copied as they are. The discard counts also appear in the trace statistics above.
            statistics.CorrelationStatistics.StrategyManager_TracesProcessed = strategyManager.TracesProcessed;
            statistics.CorrelationStatistics.StrategyManager_TracesDelivered = strategyManager.TracesDelivered;
            statistics.CorrelationStatistics.StrategyManager_TracesFailedToDeliver = strategyManager.TracesFailedToDeliver;
            statistics.CorrelationStatistics.StrategyManager_TracesDiscardedByFilter = strategyManager.TracesDiscardedByFilter;
            statistics.CorrelationStatistics.StrategyManager_TracesDiscardedAsTerminated = strategyManager.TracesDiscardedAsTerminated;
            statistics.CorrelationStatistics.StrategyManager_TracesDeliveredToDefaultStrategy = strategyManager.DeliveredToDefaultStrategy;
            statistics.CorrelationStatistics.BundlesHandled = correlationWorker.BundlesHandled;
            statistics.CorrelationStatistics.BundlesAccepted = correlationWorker.BundlesAccepted;
            statistics.CorrelationStatistics.BundlesRejectedByFilter = correlationWorker.BundlesRejectedByFilter;
            statistics.CorrelationStatistics.BundlesFailedToParse = correlationWorker.BundlesFailedToParse;
            statistics.CorrelationStatistics.BundlesDiscardedDueToMissingInfo = correlationWorker.BundlesDiscardedDueToMissingInfo;
            statistics.CorrelationStatistics.FlowsCompleted = correlationWorker.FlowsCompleted;
            statistics.CorrelationStatistics.FlowsExpiredDueToTimeout = correlationWorker.FlowsExpiredDueToTimeout;
            statistics.CorrelationStatistics.FlowsExpiredDueToMaximumFragments = correlationWorker.FlowsExpiredDueToMaximumFragments;
            statistics.CorrelationStatistics.FlowsFailedToSolve = correlationWorker.FlowsFailedToSolve;
            statistics.CorrelationStatistics.FlowsFailedToWrite = correlationWorker.FlowsFailedToWrite;
            statistics.CorrelationStatistics.FlowsWritten = correlationWorker.FlowsWritten;
            statistics.CorrelationStatistics.FragmentsExpiredDueToTimeout = correlationWorker.FragmentsExpiredDueToTimeout;
            statistics.CorrelationStatistics.FragmentsEvictedDueToCapacity = correlationWorker.FragmentsEvictedDueToCapacity;
            statistics.CorrelationStatistics.TotalFilterTime = correlationWorker.TotalFilterTime;
            statistics.CorrelationStatistics.LastFilterTime = correlationWorker.LastFilterTime;
            statistics.CorrelationStatistics.TotalParsingTime = correlationWorker.TotalParsingTime;
            statistics.CorrelationStatistics.LastParsingTime = correlationWorker.LastParsingTime;
            // The maximum is taken only over the last parsing time seen at each call. A slow parse
            // followed by a faster one before the next call is not reflected.
            statistics.CorrelationStatistics.MaxParsingTime = Math.Max(statistics.CorrelationStatistics.LastParsingTime, statistics.CorrelationStatistics.MaxParsingTime);
            statistics.CorrelationStatistics.TotalSolvingTime = correlationWorker.TotalSolvingTime;
            statistics.CorrelationStatistics.LastSolvingTime = correlationWorker.LastSolvingTime;
            statistics.CorrelationStatistics.MaxSolvingTime = Math.Max(statistics.CorrelationStatistics.LastSolvingTime, statistics.CorrelationStatistics.MaxSolvingTime);

            // The guard avoids division by zero. While no bundles have been handled, the averages
            // keep whatever value they already had. A total filter time of 300 over 60 bundles
            // gives 5.
            if (correlationWorker.BundlesHandled > 0)
            {
                statistics.CorrelationStatistics.AverageFilterTime = correlationWorker.TotalFilterTime / correlationWorker.BundlesHandled;
                statistics.CorrelationStatistics.AverageParsingTime = correlationWorker.TotalParsingTime / correlationWorker.BundlesHandled;
            }
        }
        catch (ThreadAbortException)
        {
            // This is rethrown before the general handler, so a thread abort propagates instead of
            // being logged and swallowed.
            throw;
        }
        catch (Exception ex)
        {
            // The caller sees no exception. Fields assigned before the failure keep their new
            // values, and the rest keep their old ones.
            logger.LogError(ex, "Failed to populate agent statistics");
        }
    }
}
