using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Microsoft.Extensions.Logging;
using Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
#pragma warning disable IDE0290
    /// <summary>
    /// Processes the PostProcessingBundleContext objects from the queue
    /// </summary>
    public class ThreadCorrelationWorker : IThreadCorrelationWorker
    {
        public const int StaleStrategyThresholdMinutes = 20;

        /// <summary>
        /// The cleanup interval for disposing stale strategies and periodic cleanup within strategies.
        /// </summary>
        private const int CleanupIntervalInSeconds = 30;

        private readonly IProcessingQueue<PostProcessingBundleContext> _inputQueue;
        private readonly IProcessingQueue<APM.Messages.Binary.DetailsBundle> _outputQueue;
        private readonly CancellationToken _cancellationToken;
        private readonly ILogger _logger;
        private readonly IDateProvider _dateProvider;

        /// <summary>
        /// Indexed by ProcessId, same strategy and strategy state is used for all bundles per process.
        /// Evicted by RemoveStaleStrategies every CleanupIntervalInSeconds seconds.
        /// </summary>
        private readonly Dictionary<int, TrackedStrategyDecorator> _strategies =
            new();

        private long _totalProcessingTimeInMillis;
        private readonly IThreadCorrelationStrategyFactory _strategyFactory;

        public ThreadCorrelationWorker(
            IProcessingQueue<PostProcessingBundleContext> inputQueue,
            IProcessingQueue<APM.Messages.Binary.DetailsBundle> outputQueue,
            ILogger logger,
            IDateProvider dateProvider,
            IThreadCorrelationStrategyFactory strategyFactory,
            CancellationToken cancellationToken)
        {
            _inputQueue = inputQueue;
            _outputQueue = outputQueue;
            _logger = logger;
            _cancellationToken = cancellationToken;
            _dateProvider = dateProvider;
            _strategyFactory = strategyFactory;
        }

        public long TotalProcessingTimeInMillis => _totalProcessingTimeInMillis;

        /// <summary>
        /// Asynchronous execution of the worker.
        /// </summary>
        /// <param name="token">Additional cancellation token, independent of the one passed to the constructor. Both can be used to stop the worker.</param>
        public async Task Execute(CancellationToken token)
        {
            var watch = new Stopwatch();

            using var cancellation = CancellationTokenSource.
                CreateLinkedTokenSource(token, _cancellationToken);

            var workerToken = cancellation.Token;
            Task<bool> waitForInput = null;
            var waitForMaintenance = Task.Delay(
                TimeSpan.FromSeconds(CleanupIntervalInSeconds), workerToken);

            try
            {
                while (!workerToken.IsCancellationRequested)
                {
                    // Only ask for a new wait if the previous one completed.
                    // If maintenance fired but input is still pending, keep the old wait.
                    waitForInput ??= _inputQueue.WaitToReadAsync(workerToken).AsTask();

                    await Task.WhenAny(waitForInput, waitForMaintenance);

                    // Maintenance is checked first, so if both tasks completed, input waits for
                    // the next iteration; the kept wait then returns at once.
                    if (waitForMaintenance.IsCompleted)
                    {
                        // Observe the exception if delay was cancelled
                        await waitForMaintenance;
                        PerformMaintenance();
                        waitForMaintenance = Task.Delay(
                            TimeSpan.FromSeconds(CleanupIntervalInSeconds), workerToken);
                    }
                    else
                    {
                        var available = await waitForInput;
                        // False means the queue has been completed and no more items will arrive,
                        // so the worker ends.
                        if (!available)
                        {
                            return;
                        }

                        // We consumed the "has data" signal, so ask for a fresh one next iteration.
                        waitForInput = null;

                        // A failing batch is logged and the loop keeps running; the items already
                        // dequeued in that batch are not retried.
                        try
                        {
                            watch.Restart();
                            ProcessAvailableBatch();
                            watch.Stop();
                            _totalProcessingTimeInMillis += watch.ElapsedMilliseconds;
                        }
                        catch (Exception exc)
                        {
                            _logger.LogException(exc);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (workerToken.IsCancellationRequested)
            {
                // Graceful shutdown
            }
        }
        
        /// <summary>
        /// Consumes items from queue, processes each.
        /// </summary>
        internal void ExecuteInternal()
        {
            while (ProcessAvailableBatch())
            {
            }
        }

        /// <summary>
        /// Throughput batch: drains up to 100 items from the queue to amortise wake overhead.
        /// Returns whether more items remain for another batch.
        /// </summary>
        private bool ProcessAvailableBatch()
        {
            var batchCount = 0;

            // Attempt dequeue, to avoid double calling WaitToRead loop
            var item = _inputQueue.Dequeue();

            // Stops at 100 items so maintenance gets a chance to run between batches; only the
            // constructor token is checked here, not the linked one.
            while (item != null && !_cancellationToken.IsCancellationRequested && batchCount < 100)
            {
                batchCount++;
                DetermineStrategyAndProcess(item);

                if (batchCount == 100)
                {
                    // Reports whether another batch is waiting; ExecuteInternal uses this to keep
                    // draining.
                    return _inputQueue.Count > 0;
                }

                item = _inputQueue.Dequeue();
            }

            // Reaching here means the queue ran empty or cancellation was requested, so no further
            // batch is wanted.
            return false;
        }
        
        internal void PerformMaintenance()
        {
            RemoveStaleStrategies();
            PerformStrategyPeriodicCleanup();
        }
        
        private void DetermineStrategyAndProcess(PostProcessingBundleContext postProcessingContext)
        {
            var processId = postProcessingContext.Bundle.ProcessId;
        
            // A strategy that no longer handles a bundle of its process is replaced, not kept
            // alongside; the old one and its state are dropped.
            if (ShouldCreateNewStrategy(postProcessingContext.Bundle))
            {
                _strategies[processId] = new TrackedStrategyDecorator(
                    _strategyFactory.CreateFor(postProcessingContext.Bundle, _outputQueue),
                    _dateProvider, StaleStrategyThresholdMinutes);
            }
                    
            // Every bundle of one process goes through the same strategy instance, so order within
            // a process follows queue order.
            _strategies[processId].Process(postProcessingContext);
        }

        private bool ShouldCreateNewStrategy(APM.Messages.Binary.DetailsBundle bundle)
        {
            return !_strategies.ContainsKey(bundle.ProcessId) ||
                   !_strategies[bundle.ProcessId].Handles(bundle);
        }

        private void PerformStrategyPeriodicCleanup()
        {
            try
            {
                // One failing strategy stops cleanup of the rest until the next 30 second cycle.
                foreach (var strategy in _strategies.Values)
                {
                    strategy.PerformPeriodicCleanup();
                }
            }
            catch (Exception exc)
            {
                _logger.LogException(exc);
            }
        }
        
        internal void FlushAll()
        {
            foreach (var strategy in _strategies.Values)
            {
                strategy.FlushAll();
            }
        }

        internal int GetStrategyCount()
        {
            return _strategies.Count;
        }
        
        private void RemoveStaleStrategies()
        {
            // Keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            var processIdList = _strategies.Keys.ToList();

            foreach (var processId in processIdList)
            {
                // Strategies are judged stale with the 20 minute threshold given to
                // TrackedStrategyDecorator when they were created.
                if (_strategies[processId].IsStale())
                    _strategies.Remove(processId);
            }
        }
    }
}
