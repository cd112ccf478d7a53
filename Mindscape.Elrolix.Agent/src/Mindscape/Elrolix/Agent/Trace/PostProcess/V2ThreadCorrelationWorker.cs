/*
 * Correlates trace bundles from an input queue into completed execution flows and forwards each
 * written flow to an output queue. Execute runs three concurrent stages on one token: a queue loop
 * that filters incoming bundles and hands survivors to the correlation manager without solving, a
 * dedicated solver thread that calls AttemptSolveOfCurrentFlows every three seconds, and an expiry
 * loop that every five seconds drops flows and fragments that stayed unsolved too long. Completed
 * flows arrive through the manager's OnFlowCompleted event. The handler writes the flow, records a
 * call-to-thread mapping in the state mediator and only then enqueues the result. Counters and
 * timings on the worker are updated by these stages and exposed as read-only stats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Elrolix.Agent.Core.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Microsoft.Extensions.Logging;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ActionIdentifiers = Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public class V2ThreadCorrelationWorker : IThreadCorrelationWorker
    {
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so this is five seconds of Stopwatch ticks; it
        /// is the minimum gap between two "Trace correlation active" log lines.
        /// </summary>
        private static readonly long PipelineProgressLogIntervalTicks = Stopwatch.Frequency * 5;
        private const Int32 ExpireExecutionFlowsLoopInterval = 5000;
        private const Int32 SolverLoopInterval = 3000;
        private const Int32 ExecutionFlowIdleTimeoutInSeconds = 60;
        /// <summary>
        /// A flow can only expire once its SolveAttempts reaches this count; below it, idle time
        /// alone never removes the flow.
        /// </summary>
        private const Int32 MaximumSolverAttempts = 5;
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes, passed as the maxStackSize of the dedicated solver
        /// thread.
        /// </summary>
        internal const Int32 SolverThreadStackSizeBytes = 16 * 1024 * 1024;

        private readonly IProcessingQueue<DetailsBundle> _inputQueue;
        private readonly IProcessingQueue<DetailsBundle> _outputQueue;
        private readonly AsyncCorrelationManager _correlationManager;
        private readonly IExecutionFlowBundleWriter _bundleWriter;
        private readonly IPostProcessingStateMediator _stateMediator;
        private readonly ILogger _logger;
        private readonly Boolean _writeSourceFiles;

        /// <summary>
        /// Filters run in list order and the first one that returns true rejects the bundle, so
        /// later filters never see it. The constructor appends one more filter at the end.
        /// </summary>
        private readonly List<ICorrelationBundleFilter> _filters = new()
        {
            new SingleDispatchFilter(),
            new EmptyTimerCallbackFilter(),
            new EmptyIOCallbackFilter(),
            new EmptyExecutionContextFilter(),
            new ThreadSleepFilter(),
            new SignalRPingTimerFilter(),
            new SignalRConnectionTimerLoop(),
            new TrySetResultCallbackFilter(),
        };
        private long _nextCorrelationProgressLogTimestamp;

        public V2ThreadCorrelationWorker(IProcessingQueue<DetailsBundle> inputQueue, IProcessingQueue<DetailsBundle> outputQueue, IAsyncCorrelationManager correlationManager, IExecutionFlowBundleWriter bundleWriter, IPostProcessingStateMediator stateMediator, IAgentConfiguration configuration, ILogger logger)
        {
            _inputQueue = inputQueue;
            _outputQueue = outputQueue;
            // The manager is cast to its concrete type. If the argument is null or is some other
            // IAsyncCorrelationManager implementation, the cast yields null and the check below
            // throws.
            _correlationManager = correlationManager as AsyncCorrelationManager;
            _bundleWriter = bundleWriter;
            _stateMediator = stateMediator;
            _logger = logger;
            _writeSourceFiles = configuration.WriteSourceFiles;

            if (_correlationManager == null)
            {
                throw new ArgumentNullException("_correlationManager");
            }

            // Flow completion is driven entirely by this subscription; without it no flow would
            // ever be written or enqueued.
            _correlationManager.OnFlowCompleted += AsyncCorrelationManager_OnFlowCompleted;

            // The log level is checked once at construction, so these trace handlers are attached
            // only if trace logging is already enabled at that point.
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Trace))
            {
                _correlationManager.OnParsingRejected += (object _, CallTreeParsingException exception) =>
                {
                    _logger.LogTrace(exception, "Correlation bundle rejected during call-tree parsing");
                };
                _correlationManager.OnParsingCompleted += (object _, CorrelationFragment fragment) =>
                {
                    // Only fragments that carry an automatic request start or completion marker
                    // are logged; all others return early.
                    if (!fragment.ContainsAutomaticRequestStart && !fragment.ContainsAutomaticRequestCompletion)
                    {
                        return;
                    }

                    _logger.LogTrace(
                        "Automatic request boundary parsed: trace={TraceKey}, operation={OperationId}, start={ContainsStart}, completion={ContainsCompletion}, entrypoint={ContainsEntrypoint}, inlined={Inlined}, frames={FrameCount}",
                        fragment.Key,
                        fragment.OperationId,
                        fragment.ContainsAutomaticRequestStart,
                        fragment.ContainsAutomaticRequestCompletion,
                        fragment.ContainsEntrypoint,
                        fragment.Inlined,
                        fragment.ExecutionPath.Length
                    );
                };
            }

            // The threshold comes from configuration, so this filter is added here rather than in
            // the field initializer; it runs after all the fixed filters.
            _filters.Add(new SingleShortLivedFrameFilter(configuration.MicrosecondThreshold));
        }

        #region Stats

        public Int32 BundlesHandled { get; private set; }

        public Int32 BundlesAccepted { get; private set; }

        public Int32 BundlesRejectedByFilter { get; private set; }

        public Int32 BundlesFailedToParse { get; private set; }

        public Int32 BundlesDiscardedDueToMissingInfo { get; private set; }

        public Int32 FlowsCompleted { get; private set; }

        public Int32 FlowsWritten { get; private set; }

        public Int32 FlowsFailedToWrite { get; private set; }

        public Int32 FlowsFailedToSolve { get; private set; }

        public Int32 FlowsExpiredDueToTimeout { get; private set; }

        public Int32 FlowsExpiredDueToMaximumFragments { get; private set; }

        public Int32 FragmentsExpiredDueToTimeout { get; private set; }

        /// <summary>
        /// Read straight from the manager, so it reflects evictions done inside the manager rather
        /// than anything counted by this worker.
        /// </summary>
        public Int64 FragmentsEvictedDueToCapacity { get { return _correlationManager.FragmentsEvictedDueToCapacity; } }

        public Int64 TotalProcessingTimeInMillis { get; private set; }

        public Int64 TotalFilterTime { get; private set; }

        public Int64 TotalParsingTime { get; private set; }

        public Int64 LastFilterTime { get; private set; }

        public Int64 LastParsingTime { get; private set; }

        public Int64 TotalSolvingTime { get; private set; }

        public Int64 LastSolvingTime { get; private set; }

        public IDebugDataTransmitter DebugDataTransmitter { get; set; }

        /// <summary>
        /// Returns -1 instead of throwing when the manager cannot produce a snapshot and raises
        /// InvalidOperationException.
        /// </summary>
        public Int32 CurrentExecutionFlowCount
        {
            get
            {
                try
                {
                    return _correlationManager.GetCurrentExecutionFlowsSnapshot().Count;
                }
                catch (InvalidOperationException)
                {
                    return -1;
                }
            }
        }

        public Int32 CurrentFragmentCount => _correlationManager.PendingFragmentCount;

        public Int32 FragmentCountHighWatermark => _correlationManager.PendingFragmentHighWatermark;

        #endregion Stats

        #region Solver Loop

        /// <summary>
        /// Bridges the blocking solver loop into a Task for the pipeline runner. The task completes
        /// when RunSolverLoop returns after cancellation and faults if an exception escapes it.
        /// RunContinuationsAsynchronously keeps awaiting code from running on the solver thread.
        /// </summary>
        private Task SolverLoop(CancellationToken token)
        {
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = CreateSolverThread(() =>
            {
                try
                {
                    RunSolverLoop(token);
                    completion.SetResult();
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            });
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// Creates, but does not start, a background thread with the enlarged stack, so it will not
        /// keep the process alive on shutdown. A null action throws ArgumentNullException.
        /// </summary>
        internal static Thread CreateSolverThread(ThreadStart action)
        {
            ArgumentNullException.ThrowIfNull(action, nameof(action));

            return new Thread(action, SolverThreadStackSizeBytes)
            {
                IsBackground = true,
                Name = "Elrolix APM correlation solver"
            };
        }

        private void RunSolverLoop(CancellationToken token)
        {
            var timer = new Stopwatch();

            // WaitOne returns true as soon as the token is cancelled, which ends the loop. A false
            // return means the three-second wait timed out, so a solve pass runs. Passes are
            // therefore spaced three seconds plus the time each solve takes.
            while (token.WaitHandle.WaitOne(SolverLoopInterval) == false)
            {
                try
                {
                    timer.Reset();
                    timer.Start();
                    _correlationManager.AttemptSolveOfCurrentFlows();
                }
                catch (Exception ex)
                {
                    // A failing solve pass is logged and the loop goes on to the next interval
                    // instead of ending the stage.
                    _logger.LogException(ex);
                }
                finally
                {
                    // Runs even when the solve throws, so LastSolvingTime and TotalSolvingTime
                    // also cover failed passes.
                    timer.Stop();
                    this.TotalSolvingTime += timer.ElapsedMilliseconds;
                    this.LastSolvingTime = timer.ElapsedMilliseconds;
                }
            }
        }

        private async Task ExpireExecutionFlowsLoop(CancellationToken token)
        {
            // PeriodicTimer ticks every 5000 ms. WaitForNextTickAsync throws
            // OperationCanceledException on cancellation, which the outer catch turns into a
            // normal return.
            using var ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(ExpireExecutionFlowsLoopInterval));
            try
            {
                while (await ticker.WaitForNextTickAsync(token))
                {
                    #region Expire Incomplete Flows/Fragments

                    try
                    {
                        var now = DateTime.Now;

                        // Where is lazy, so IsExpiredFlow is evaluated for each snapshot entry as
                        // the foreach below reaches it, all against the same now.
                        var expiredFlows = _correlationManager
                            .GetCurrentExecutionFlowsSnapshot()
                            .Where(f => IsExpiredFlow(f, now));

                        foreach (var expiredFlow in expiredFlows)
                        {
                            _correlationManager.Remove(expiredFlow);
                            this.FlowsExpiredDueToTimeout++;
                            // A timed-out flow counts both as expired and as failed to solve.
                            this.FlowsFailedToSolve++;
                            _logger.LogWarning(
                                "Trace correlation discarded after timeout: flow={FlowId}, process={ProcessId}, origin={OriginKey}, solveAttempts={SolveAttempts}, idleSeconds={IdleSeconds:F1}, pendingFragments={PendingFragments}, fragmentsEvicted={FragmentsEvicted}, flowsExpired={FlowsExpired}",
                                expiredFlow.Id,
                                expiredFlow.ProcessId,
                                expiredFlow.Origin?.Key,
                                expiredFlow.SolveAttempts,
                                now.Subtract(expiredFlow.LastUpdatedAt).TotalSeconds,
                                _correlationManager.PendingFragmentCount,
                                _correlationManager.FragmentsEvictedDueToCapacity,
                                this.FlowsExpiredDueToTimeout
                            );

                            if (_writeSourceFiles)
                            {
                                DeliverDebugData(expiredFlow, "idle", DebugDataFlag.NetCore_UnsolvedData);
                            }
                        }

                        // The snapshot is taken after the flow removals above, so flows just
                        // expired no longer keep their fragments alive in IsExpiredFragment.
                        var activeFlows = _correlationManager.GetCurrentExecutionFlowsSnapshot();
                        List<CorrelationFragment> expiredFragments = new();
                        // Now is read again because the flow pass and its logging may have taken
                        // time before fragments are aged.
                        now = DateTime.Now;

                        var orphanedFragments = _correlationManager
                            .GetFragmentsSnapshot()
                            .Where(f => IsExpiredFragment(f, activeFlows, now));

                        foreach (var orphanedFragment in orphanedFragments)
                        {
                            _correlationManager.Remove(orphanedFragment);
                            expiredFragments.Add(orphanedFragment);
                            this.FragmentsExpiredDueToTimeout++;
                        }

                        // Expired fragments are sent as one package per pass, named with the
                        // current local time, and only when at least one fragment was removed.
                        if (expiredFragments.Count > 0 && _writeSourceFiles)
                        {
                            DeliverDebugData(expiredFragments, DateTime.Now.ToString("yyyyMMddHHmmss"), "idle", DebugDataFlag.NetCore_UnsolvedData);
                        }
                    }
                    catch (ArgumentException exception)
                    {
                        _logger.LogException(exception);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (Exception exception)
                    {
                        _logger.LogException(exception);
                    }

                    #endregion Expire Incomplete Flows/Fragments
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Example: SolveAttempts 5 and LastUpdatedAt 61 s before now gives 61 &gt;= 60, so the
        /// flow is expired; SolveAttempts 4 with 300 s idle returns false, because the attempt
        /// limit is not reached.
        /// </summary>
        internal static Boolean IsExpiredFlow(LogicalExecutionFlow flow, DateTime now)
        {
            if (flow.SolveAttempts >= MaximumSolverAttempts)
            {
                return now.Subtract(flow.LastUpdatedAt).TotalSeconds >= ExecutionFlowIdleTimeoutInSeconds;
            }

            return false;
        }

        /// <summary>
        /// A fragment counted as solver progress by any active flow is always kept. Otherwise it
        /// expires once 60 s have passed since CreatedAt, for example 75 s old gives true. A
        /// younger fragment is kept if it has a non-zero OperationId or there are no active flows.
        /// Failing those tests, it expires only when TraceSequence.IsAtOrAfter is false against the
        /// origin SequenceNo of every active flow.
        /// </summary>
        internal static Boolean IsExpiredFragment(CorrelationFragment fragment, IReadOnlyList<LogicalExecutionFlow> activeFlows, DateTime now)
        {
            var fragmentMatchesAnActiveFlow = activeFlows.Any(flow => flow.ContainsSolverProgressFragment(fragment));

            if (fragmentMatchesAnActiveFlow)
            {
                return false;
            }

            if (now.Subtract(fragment.CreatedAt).TotalSeconds >= ExecutionFlowIdleTimeoutInSeconds)
            {
                return true;
            }

            if (fragment.OperationId != 0 || activeFlows.Count == 0)
            {
                return false;
            }

            return activeFlows.All(flow => TraceSequence.IsAtOrAfter(fragment.SequenceNo, flow.Origin.SequenceNo) == false);
        }

        private void AsyncCorrelationManager_OnFlowCompleted(object sender, LogicalExecutionFlow flow)
        {
            // Null flows and flows with at most one frame in their sequence are ignored and not
            // counted as completed.
            if (flow == null || flow.Sequence == null || flow.Sequence.Count <= 1)
            {
                return;
            }

            this.FlowsCompleted++;

            if (flow.Sequence.Count > 2)
            {
                // The verbose summary is written only for flows with more than two frames.
                _logger.Log(nameof(V2ThreadCorrelationWorker), LogLevel.Verbose, $"COMPLETED: Flow {flow.Id} has completed. Solution contains {flow.Sequence.Count} frames from {flow.Fragments.Count() + 1} fragments.");
            }

            try
            {
                var bundleResult = _bundleWriter.WriteBundle(flow);

                if (bundleResult != null)
                {
                    this.FlowsWritten++;

                    // Maps each output call id to the thread it ran on. It is stored in the state
                    // mediator under the bundle key before the bundle is enqueued, so it is
                    // already present when the bundle appears on the output queue.
                    var mapping = new OutputBundleThreadMappingState();

                    foreach (var step in flow.Sequence)
                    {
                        if (bundleResult.Mapping.ContainsKey(step.Frame.CallKey))
                        {
                            // For a frame with a positive TaskInstanceId that has a recorded
                            // completion, the thread of the trace owning that completion is used
                            // instead of the frame's own thread.
                            if (step.Frame.TaskInstanceId > 0 && flow.CompletionTimestamps.ContainsKey(step.Frame.TaskInstanceId))
                            {
                                mapping.Add(bundleResult.Mapping[step.Frame.CallKey].Id, flow.CompletionTimestamps[step.Frame.TaskInstanceId].OwningTrace.ThreadId);
                            }
                            else
                            {
                                mapping.Add(bundleResult.Mapping[step.Frame.CallKey].Id, step.Frame.OwningTrace.ThreadId);
                            }
                        }
                    }

                    // A second pass over the written calls gives each unmapped ThreadEntry call
                    // the thread already recorded for its parent call. Calls of any other source
                    // stay unmapped.
                    foreach (var call in bundleResult.Bundle.PrimaryTrace.Calls)
                    {
                        if (mapping.Contains(call.Id) == false)
                        {
                            if (call is ProfiledMethodCall methodCall && methodCall.Source == MethodCallSource.ThreadEntry)
                            {
                                mapping.Add(call.Id, mapping.GetThreadIdByCallId(call.ParentId));
                            }
                        }
                    }

                    _stateMediator.Set(bundleResult.Bundle.Key, nameof(OutputBundleThreadMappingState), mapping);

                    // A false return means the output queue is full and the bundle is dropped,
                    // though it has already been counted in FlowsWritten and its mapping is
                    // already stored.
                    if (_outputQueue.Enqueue(bundleResult.Bundle) == false)
                    {
                        _logger.Log(nameof(V2ThreadCorrelationWorker), LogLevel.Warning, "V2 correlation output queue is full, dropping trace");
                    }
                    else
                    {
                        LogCorrelationProgress(flow, bundleResult.Bundle);
                    }
                }
                else
                {
                    // A null result from the writer counts as a failed write but logs nothing and
                    // sends no debug data.
                    this.FlowsFailedToWrite++;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exception)
            {
                this.FlowsFailedToWrite++;
                if (_writeSourceFiles)
                {
                    DeliverDebugData(flow, "failed", DebugDataFlag.NetCore_FailedWrites);
                }

                // Flow identity is attached to the exception's Data so the logged exception shows
                // which flow failed to write.
                exception.Data.Add("Flow.Id", flow.Id);
                exception.Data.Add("Flow.ProcessId", flow.ProcessId);
                exception.Data.Add("Flow.Origin.ThreadId", flow.Origin.ThreadId);
                exception.Data.Add("Flow.Origin.SequenceNo", flow.Origin.SequenceNo);
                _logger.LogException(exception);
            }
        }

        private void LogCorrelationProgress(LogicalExecutionFlow flow, DetailsBundle bundle)
        {
            var timestamp = Stopwatch.GetTimestamp();
            // Rate limit: if the next allowed time stored in the field has not been reached,
            // nothing is logged. Otherwise the field moves to now plus five seconds of ticks, so
            // at most one progress line is written per interval.
            if (timestamp < Interlocked.Read(ref _nextCorrelationProgressLogTimestamp))
            {
                return;
            }

            Interlocked.Exchange(ref _nextCorrelationProgressLogTimestamp, timestamp + PipelineProgressLogIntervalTicks);
            _logger.LogInformation(
                "Trace correlation active: flow={FlowId}, trace={TraceKey}, preTransformDisplay={DisplayName}, frames={FrameCount}, calls={CallCount}, flowsCompleted={FlowsCompleted}, flowsWritten={FlowsWritten}",
                flow.Id,
                bundle.PrimaryTrace.Key,
                bundle.PrimaryTrace.DisplayName,
                flow.Sequence.Count,
                bundle.PrimaryTrace.Calls.Count,
                FlowsCompleted,
                FlowsWritten
            );
        }

        #endregion Solver Loop

        public Task Execute(CancellationToken token)
        {
            var stages = new[]
            {
                new AgentProcessingStage("V2 correlation processing", ProcessQueueLoop),
                new AgentProcessingStage("V2 correlation solver", SolverLoop),
                new AgentProcessingStage("V2 correlation expiry", ExpireExecutionFlowsLoop)
            };

            // All three stages are handed to the runner with the same token, so cancelling it
            // stops queue processing, solving and expiry together.
            return new AgentProcessingPipelineRunner().RunAsync(stages, token);
        }

        private async Task ProcessQueueLoop(CancellationToken token)
        {
            var watch = new Stopwatch();
            try
            {
                // The loop ends when WaitToReadAsync returns false. Each wake-up drains every
                // queued bundle through ExecuteInternal, not just one.
                while (await _inputQueue.WaitToReadAsync(token))
                {
                    try
                    {
                        watch.Restart();
                        ExecuteInternal();
                        watch.Stop();
                        this.TotalProcessingTimeInMillis += watch.ElapsedMilliseconds;
                    }
                    catch (Exception ex)
                    {
                        // An exception here abandons the rest of the current drain; any bundles
                        // left are picked up on the next wake-up. The processing time of that pass
                        // is not added.
                        _logger.LogException(ex);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void ExecuteInternal()
        {
            var watch = new Stopwatch();
            // Drains the queue until Dequeue returns null, handling bundles one at a time in
            // dequeue order.
            var bundle = _inputQueue.Dequeue();

            while (bundle != null)
            {
                this.BundlesHandled++;
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Trace))
                {
                    // Finds methods in the primary trace that AutomaticRequestIdentifier marks as
                    // request boundary markers; a missing trace or method list yields null and
                    // nothing is logged.
                    var boundaryMethods = bundle.PrimaryTrace?.Methods?
                        .Where(method => ActionIdentifiers.AutomaticRequestIdentifier.IsMarkerMethod(method.ClassName, method.MethodName))
                        .ToArray();

                    if (boundaryMethods != null && boundaryMethods.Length > 0)
                    {
                        _logger.LogTrace(
                            "Automatic request boundary bundle received: trace={TraceKey}, operation={OperationId}, conflict={OperationIdConflict}, calls={CallCount}, methods={BoundaryMethods}",
                            bundle.PrimaryTrace.Key,
                            bundle.PrimaryTrace.OperationId,
                            bundle.PrimaryTrace.OperationIdConflict,
                            bundle.PrimaryTrace.Calls.Count,
                            String.Join(",", boundaryMethods.Select(method => method.MethodName))
                        );
                    }
                }
                watch.Restart();

                var filter = false;
                foreach (var bundleFilter in _filters)
                {
                    if (bundleFilter.Filter(bundle))
                    {
                        _logger.Log(nameof(V2ThreadCorrelationWorker), LogLevel.Verbose,
                            $"FILTER: {bundle.Key} was rejected by {bundleFilter.GetType().FullName}");

                        this.BundlesRejectedByFilter++;

                        filter = true;

                        break;
                    }
                }
                watch.Stop();

                // The filter time covers every filter tried for this bundle, up to and including
                // the one that rejected it.
                this.TotalFilterTime += watch.ElapsedMilliseconds;
                this.LastFilterTime = watch.ElapsedMilliseconds;

                if (filter == false)
                {
                    watch.Reset();
                    watch.Start();
                    try
                    {
                        // Solving is left to the solver loop; a false return means the bundle lacked the
                        // information needed to correlate and is counted as discarded, not failed.
                        if (_correlationManager.Add(bundle, attemptSolving: false))
                        {
                            this.BundlesAccepted++;
                        }
                        else
                        {
                            this.BundlesDiscardedDueToMissingInfo++;
                        }

                        watch.Stop();
                    }
                    catch (AsyncCorrelationException ace)
                    {
                        watch.Stop();

                        this.BundlesFailedToParse++;

                        // The bundle's process, thread and sequence number are attached to the
                        // exception so the log shows which input failed to parse.
                        ace.Data.Add("Bundle.ProcessId", bundle.PrimaryTrace.ProcessId);
                        ace.Data.Add("Bundle.ThreadId", bundle.PrimaryTrace.ThreadId);
                        ace.Data.Add("Bundle.SequenceNo", bundle.PrimaryTrace.SequenceNo);
                        _logger.LogException(ace);

                        if (_writeSourceFiles)
                        {
                            DeliverDebugData(bundle, "failed", DebugDataFlag.NetCore_FailedParsing);
                        }
                    }

                    // Recorded after both the accepted and the failed-parse paths, since the
                    // stopwatch is stopped in each branch.
                    this.TotalParsingTime += watch.ElapsedMilliseconds;
                    this.LastParsingTime = watch.ElapsedMilliseconds;
                }

                bundle = _inputQueue.Dequeue();
            }
        }

        #region Debug Data

        /// <summary>
        /// Packs the flow's branch traces followed by its origin trace, each wrapped in a new
        /// bundle, into one compressed package named with the flow id and the suffix.
        /// </summary>
        private void DeliverDebugData(LogicalExecutionFlow flow, string suffix, DebugDataFlag flag)
        {
            TryDeliverDebugPackage(flag, flow.Id + "." + suffix + ".flow", () =>
            {
                var list = new List<DetailsBundle>();

                if (flow.Branches != null && flow.Branches.Count > 0)
                {
                    list.AddRange(flow.Branches.Select(b => new DetailsBundle(b.Trace)));
                }

                if (flow.Origin != null)
                {
                    list.Add(new DetailsBundle(flow.Origin.Trace));
                }

                return TraceCompressionHelpers.Compress(list);
            });
        }

        /// <summary>
        /// All fragment traces go into one compressed package whose name is the prefix, the suffix
        /// and ".fragments".
        /// </summary>
        private void DeliverDebugData(List<CorrelationFragment> fragments, string prefix, string suffix, DebugDataFlag flag)
        {
            TryDeliverDebugPackage(flag, prefix + "." + suffix + ".fragments", () =>
            {
                var list = new List<DetailsBundle>();

                list.AddRange(fragments.Select(f => new DetailsBundle(f.Trace)));

                return TraceCompressionHelpers.Compress(list);
            });
        }

        /// <summary>
        /// Colons in the bundle key are replaced with dashes in the package name. The bundle's own
        /// serialized bytes are the payload.
        /// </summary>
        private void DeliverDebugData(DetailsBundle bundle, string prefix, DebugDataFlag flag)
        {
            TryDeliverDebugPackage(flag, bundle.Key.Replace(":", "-") + "." + prefix + ".bundle", bundle.ToBytes);
        }

        /// <summary>
        /// The payload factory runs only after the transmitter exists and has this flag enabled, so
        /// compression or serialization is skipped otherwise.
        /// </summary>
        private void TryDeliverDebugPackage(DebugDataFlag flag, string packageName, Func<byte[]> payloadFactory)
        {
            // The settable property is read once into a local, so the null check and the delivery
            // use the same transmitter.
            var dataTransmitter = DebugDataTransmitter;

            if (dataTransmitter == null || dataTransmitter.Flags.HasFlag(flag) == false)
            {
                return;
            }

            try
            {
                dataTransmitter.DeliverDebugPackage(flag, packageName, payloadFactory());
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Packaging or delivery failures are logged as warnings and never reach the
                // caller, so debug output cannot interrupt correlation.
                _logger.LogWarning(exception, "Failed to create debug data package {PackageName}", packageName);
            }
        }

        #endregion Debug Data
    }
}
