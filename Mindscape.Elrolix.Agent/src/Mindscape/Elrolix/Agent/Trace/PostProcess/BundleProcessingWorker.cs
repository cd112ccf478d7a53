/*
 * Post-processes trace bundles taken from an input queue and forwards accepted results to an
 * output queue. Execute waits for data and calls ExecuteOnce, which drains the queue one bundle at
 * a time. For each bundle, PostProcess runs the subclass's ordered transformer groups inside a
 * cached context, and can run operation-classification filters part way through. ApplyFilters then
 * runs the regular filters, and ConvertToOutputType builds the output item. TransformGroup applies
 * one group to the primary trace and then to each thread trace, using a TransformerGroupDispatcher
 * to pick which transformers see each call. Running totals for processed bundles, filter discards,
 * per-filter counts and processing time are kept in plain fields.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System.IO;
using AgentLogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public abstract class BundleProcessingWorker<TOut> : IBundleProcessingWorker
    {
        private readonly IProcessingQueue<DetailsBundle> _inputQueue;
        private readonly IProcessingQueue<TOut> _outputQueue;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly string _debugFolder;

        private long _postProcessed;
        private long _discardedByFilter;
        private long _totalProcessingTimeInMillis;

        protected readonly ILogger Logger;

        /// <summary>
        /// Providers are tried in the order they are added in the constructor, and
        /// GetTransformerProvider returns the first one whose Handles accepts the bundle.
        /// Reordering the additions changes which provider wins when more than one matches.
        /// </summary>
        private readonly List<ITransformerProvider> _transformerProviders = new List<ITransformerProvider>();

        /// <summary>
        /// Keyed by IBundleFilter.Name, the value is the number of bundles that filter rejected.
        /// Filters that share a name share one count.
        /// </summary>
        private readonly Dictionary<string, int> _filterCounts = new Dictionary<string, int>();

        protected BundleProcessingWorker(IProcessingQueue<DetailsBundle> inputQueue, IProcessingQueue<TOut> outputQueue,
                                         ILogger logger, IAgentConfiguration agentConfiguration, IAgentSettingsStore agentSettingsStore)
        {
            Logger = logger;
            _inputQueue = inputQueue;
            _outputQueue = outputQueue;
            _agentConfiguration = agentConfiguration;
            _debugFolder = agentConfiguration.TraceFolder;
            
            _transformerProviders.Add(new NodeJSTransformerProvider(Logger));
            _transformerProviders.Add(new RubyTransformerProvider(Logger));
            _transformerProviders.Add(new DotNet5TransformerProvider(agentSettingsStore, Logger));
            _transformerProviders.Add(new DotNetCore3TransformerProvider(agentSettingsStore, Logger));
            _transformerProviders.Add(new DotNetTransformerProvider(Logger, agentConfiguration.MicrosecondThreshold));
            foreach (var provider in _transformerProviders)
            {
                foreach (var transformerGroup in provider.PostProcessingTransformers)
                {
                    // Startup is the only place dispatcher ownership is decided. A rejected
                    // lifetime conflict is a component assembly bug, not a runtime profiling
                    // condition, so fail before post-processing is allowed to Start.
                    TransformerGroupDispatcher.Get(transformerGroup);
                }
            }
        }

        public long PostProcessed => _postProcessed;
        public long DiscardedByFilter => _discardedByFilter;
        public long TotalProcessingTimeInMillis => _totalProcessingTimeInMillis;
        protected virtual string ProcessorLogName => "Post processing";
        /// <summary>
        /// Compared with a strict greater-than, so a bundle taking 3,001 ms logs the warning and
        /// one taking exactly 3,000 ms does not.
        /// </summary>
        protected virtual long WarningThresholdInMillis => 3_000L;

        /// <summary>
        /// Returns the live dictionary that ApplyFilters updates, not a copy.
        /// </summary>
        public Dictionary<string, int> FilterCounts => _filterCounts;

        protected ITransformerProvider GetTransformerProvider(DetailsBundle bundle)
        {
            foreach (var provider in _transformerProviders)
            {
                if (provider.Handles(bundle))
                {
                    return provider;
                }
            }

            // Reached only when no registered provider's Handles returns true. The message carries
            // the bundle key and process type so the unmatched bundle can be identified.
            throw new InvalidOperationException($"A transformer provider was not found for bundle {bundle.Key} with process type {bundle.ProcessType}");
        }

        /// <summary>
        /// Groups run in the order yielded, and each group is applied to the whole bundle before
        /// the next one starts.
        /// </summary>
        protected abstract IEnumerable<List<ITraceTransformer>> GetTransformerGroups(DetailsBundle bundle);

        /// <summary>
        /// -1 means no classification filters run inside PostProcess. 0 means they run before any
        /// group. A positive N means they run right after the Nth group finishes.
        /// </summary>
        protected virtual int GetOperationClassificationTransformerGroupCount(DetailsBundle bundle) => -1;

        protected virtual IEnumerable<IBundleFilter> GetOperationClassificationFilters(DetailsBundle bundle)
            => Array.Empty<IBundleFilter>();

        protected abstract IEnumerable<IBundleFilter> GetFilters(DetailsBundle bundle);
        protected abstract TOut ConvertToOutputType(PostProcessingBundleContext context);
        protected virtual bool WriteSourceFiles => _agentConfiguration.WriteSourceFiles;

        /// <summary>
        /// The loop ends when WaitToReadAsync returns false. Cancellation raised while waiting is
        /// swallowed only when this token requested it; other cancellations propagate.
        /// </summary>
        public async Task Execute(CancellationToken token) {
            try {
                while (await _inputQueue.WaitToReadAsync(token)) {
                    ExecuteOnce(token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) {
                // Shutdown signal.
            }
        }

        /// Drains the input queue once. Each invocation corresponds to one Task continuation
        /// hop in the async-primitive variant - cancellation is checked between bundle
        /// iterations, but the current bundle is processed to completion.
        internal void ExecuteOnce(CancellationToken token = default)
        {
            // Any exception is logged and ends this drain early. Bundles not yet dequeued stay
            // queued for the next pass of Execute's loop.
            try
            {
                if (token.IsCancellationRequested)
                    return;

                var bundle = _inputQueue.Dequeue();

                // The loop runs until Dequeue yields null or cancellation is requested.
                while (bundle != null && !token.IsCancellationRequested)
                {
                    var elapsedBeforeProcessing = Stopwatch.GetTimestamp();
                    var context = PostProcess(bundle);
                    // The cast truncates to whole milliseconds, so a 2.9 ms run adds 2 to the
                    // total.
                    var elapsed = (long)Stopwatch.GetElapsedTime(elapsedBeforeProcessing).TotalMilliseconds;
                    _totalProcessingTimeInMillis += elapsed;

                    if (Logger.IsEnabled(LogLevel.Trace))
                    {
                        Logger.Log(bundle.Key, AgentLogLevel.Verbose, $"{ProcessorLogName} for {bundle.PrimaryTrace.Key} took {elapsed}ms");
                    }

                    if (elapsed > WarningThresholdInMillis)
                    {
                        Logger.Log(bundle.Key, AgentLogLevel.Warning, $"{ProcessorLogName} time breached threshold. " +
                            $"Elapsed: {elapsed}ms; " +
                            $"Queue length: {_inputQueue.Count}; " +
                            $"Processed: {_postProcessed}; " +
                            $"Total processing time: {_totalProcessingTimeInMillis}ms; " +
                            $"Process: {bundle.PrimaryTrace.ProcessId}; " +
                            $"Thread: {bundle.PrimaryTrace.ThreadId}; " +
                            $"Calls: {bundle.PrimaryTrace.Calls.Count}");
                    }

                    // A null context means PostProcess rejected the bundle (null input, a
                    // classification filter, or missing method info). Such bundles are not counted
                    // in PostProcessed and reach no filter.
                    if (context != null)
                    {
                        var accepted = ApplyFilters(bundle);
                        // Counted whether or not the filters accept, so PostProcessed includes
                        // bundles later counted in DiscardedByFilter.
                        ++_postProcessed;
                        // ConvertToOutputType runs only for accepted bundles. A false return from
                        // Enqueue is logged as a full queue and the converted item is not kept.
                        if (accepted && !_outputQueue.Enqueue(ConvertToOutputType(context)))
                        {
                            Logger.Log(bundle.Key, AgentLogLevel.Warning, $"{ProcessorLogName} output queue is full, dropping trace");
                        }
                    }

                    // Runs for every dequeued bundle, including ones rejected by PostProcess or
                    // the filters.
                    AfterBundleProcessed(bundle);

                    // Cancellation is checked only between bundles, so a bundle that was dequeued
                    // is always finished.
                    bundle = token.IsCancellationRequested ? null : _inputQueue.Dequeue();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        internal bool ApplyFilters(DetailsBundle bundle)
        {
            return ApplyFilters(bundle, GetFilters(bundle));
        }

        /// <summary>
        /// Filters run in order and the first failure stops the walk; a null result counts as
        /// acceptance. For example, with filters A (accepts), B (fails) and C, C never runs,
        /// DiscardedByFilter rises by one and FilterCounts[B.Name] becomes 1 or is incremented.
        /// </summary>
        private bool ApplyFilters(DetailsBundle bundle, IEnumerable<IBundleFilter> filters)
        {
            foreach (var filter in filters)
            {
                var filterResult = filter.Accept(bundle);
                if (filterResult != null && !filterResult.Success)
                {
                    Logger.Log(bundle.Key, AgentLogLevel.Verbose, $"Discarding trace due to: {filterResult.Reason} ({filter.Name})");
                    ++_discardedByFilter;
                    if (_filterCounts.ContainsKey(filter.Name) == false)
                        _filterCounts.Add(filter.Name, 1);
                    else
                        _filterCounts[filter.Name]++;
                    return false;
                }
            }

            return true;
        }

        internal virtual PostProcessingBundleContext PostProcess(DetailsBundle bundle)
        {
            if (bundle is null)
            {
                return null;
            }

            var context = CreatePostProcessingContext(bundle);

            // Caching is started before any group and ended in the finally block, so it is closed
            // on early returns and exceptions too.
            context.BeginTransformerCaching();

            try
            {
                // -1 means normal transform-first gating. Zero is only valid for a worker
                // that proves operation admission is wholly independent of transformer state.
                var operationClassificationCount = GetOperationClassificationTransformerGroupCount(bundle);
                // For example, with a count of 2 and three groups, the classification filters run
                // after the second group completes. If they reject, removed-call indexes are
                // released, null is returned and the third group never runs. With only one group
                // available, the check after the loop throws.
                var alreadyClassified = operationClassificationCount < 0;
                var completedTransformerGroupCount = 0;
                if (!alreadyClassified && operationClassificationCount == 0)
                {
                    alreadyClassified = true;
                    if (!ApplyFilters(bundle, GetOperationClassificationFilters(bundle)))
                    {
                        return null;
                    }
                }

                foreach (var transformerGroup in GetTransformerGroups(bundle))
                {
                    // Empty groups are skipped but still counted toward the classification count.
                    if (transformerGroup.Count != 0)
                    {
                        bundle = TransformGroup(transformerGroup, bundle, context);
                    }

                    ++completedTransformerGroupCount;
                    if (!alreadyClassified && completedTransformerGroupCount == operationClassificationCount)
                    {
                        alreadyClassified = true;
                        if (!ApplyFilters(bundle, GetOperationClassificationFilters(bundle)))
                        {
                            ReleaseRemovedCallIndexes(bundle);
                            return null;
                        }
                    }
                }

                if (!alreadyClassified)
                {
                    throw new InvalidOperationException(
                        $"Operation classification requires {operationClassificationCount} transformer groups, " +
                        $"but {completedTransformerGroupCount} groups were available");
                }

                // Runs only after every group has been applied and classification, if requested,
                // has passed.
                ReleaseRemovedCallIndexes(bundle);

                return context;
            }
            catch (TraceMissingInfoException e)
            {
                Logger.Log($"Rejecting trace due to missing method info: {e.Message}");
                return null;
            }
            finally
            {
                context.EndTransformerCaching();
                // The context is dumped for every outcome, accepted, rejected or failed, whenever
                // source-file writing is on.
                if (WriteSourceFiles) {
                    context.Dump();
                }
            }
        }

        // Test-only hook. Mirror the production `GetTransformerGroups(bundle)` walk so unit
        // tests can drive the dispatcher pipeline without reaching into the private provider
        // fields.
        internal IEnumerable<List<ITraceTransformer>> GetTransformerStages(DetailsBundle bundle)
            => GetTransformerGroups(bundle);

        /// Centralises PostProcessingBundleContext construction. The single internal virtual seam
        /// (AfterPostProcessingBundleContextCreated) lets subclasses observe the context
        /// immediately after it is created.
        internal PostProcessingBundleContext CreatePostProcessingContext(DetailsBundle bundle)
        {
            var context = new PostProcessingBundleContext(_debugFolder, bundle, Logger, WriteSourceFiles);
            AfterPostProcessingBundleContextCreated(context);
            return context;
        }

        /// No-op default; subclasses / test fakeries override to inspect or own the context.
        /// Called from CreatePostProcessingContext immediately after construction.
        protected virtual void AfterPostProcessingBundleContextCreated(PostProcessingBundleContext context) { }

        protected virtual void AfterBundleProcessed(DetailsBundle bundle) { }

        /// <summary>
        /// The primary trace is transformed first, then each thread trace from the snapshot.
        /// GroupTransformSingleThreadTrace returns the trace it was given, so the same bundle
        /// instance is returned.
        /// </summary>
        internal DetailsBundle TransformGroup(List<ITraceTransformer> group, DetailsBundle trace, PostProcessingBundleContext context)
        {
            // Snapshot the thread I want to loop over now, because we could be adding traces from other threads to the bundle mid-iteration, which dorks with the enumerator. Fixing to a list before iterating there is protection against that issue.
            var threadTraces = trace.ThreadTraces.Count == 0 ? Array.Empty<ITraceDetails>() : trace.ThreadTraces.ToArray();

            var dispatcher = TransformerGroupDispatcher.Get(group);

            trace.SetPrimaryTrace(GroupTransformSingleThreadTrace(group, dispatcher, trace.PrimaryTrace, context));
            foreach (var threadTrace in threadTraces)
            {
                GroupTransformSingleThreadTrace(group, dispatcher, threadTrace, context);
            }

            return trace;
        }

        // Dispatcher-aware per-trace iteration. Selective dispatchers only run the
        // transformers whose candidate bit is set for a call; the IsSelective=false
        // fallback runs every transformer in the group against every call.
        private ITraceDetails GroupTransformSingleThreadTrace(
            List<ITraceTransformer> group,
            TransformerGroupDispatcher dispatcher,
            ITraceDetails trace,
            PostProcessingBundleContext bundleContext)
        {
            // Pull a bundle-scoped view when available so multiple stages share the cached
            // method calls list. Falls back to a fresh per-stage context if the trace was
            // not registered with the bundle (test fixtures, edge cases).
            var sharedContext = bundleContext.GetTransformerContext(trace);
            // Only a context created here is disposed here; a bundle-supplied context belongs to
            // the bundle context.
            var ownsContext = sharedContext is null;
            if (sharedContext is null)
            {
                sharedContext = new TransformerContext(trace, bundleContext);
            }

            try
            {
                // The call list is read once, and the loop walks it by index.
                var calls = sharedContext.GetAllReadOnly();
                // The candidate-mask cache is used only when the dispatcher is selective and the
                // shared context reports it can cache masks for this dispatcher. Otherwise every
                // mask is computed fresh.
                var useCandidateMaskCache = dispatcher.IsSelective && sharedContext.CanCacheCandidateMasks(dispatcher);
                var hasCallRequirements = dispatcher.HasCallRequirements;
                if (useCandidateMaskCache)
                {
                    sharedContext.PrepareCandidateMaskCache();
                }

                for (var callIndex = 0; callIndex < calls.Count; ++callIndex)
                {
                    var call = calls[callIndex];

                    // Non-selective path: every transformer in group order is tried on the call,
                    // stopping as soon as the call is marked removed.
                    if (!dispatcher.IsSelective)
                    {
                        foreach (var transformer in group)
                        {
                            if (transformer.Handles(call))
                            {
                                TransformHandledCall(transformer, call, sharedContext);
                            }
                            if (((ProfiledCall)call.Call).Removed)
                                break;
                        }
                        continue;
                    }

                    // Selective path: the first LeadingFallbackCount transformers are always tried
                    // in order, exactly as in the non-selective path, before any mask-driven
                    // transformer.
                    for (var i = 0; i < dispatcher.LeadingFallbackCount; ++i)
                    {
                        var transformer = group[i];
                        if (transformer.Handles(call))
                        {
                            TransformHandledCall(transformer, call, sharedContext);
                        }
                        if (((ProfiledCall)call.Call).Removed)
                            break;
                    }

                    if (((ProfiledCall)call.Call).Removed)
                        continue;

                    var candidateMask = useCandidateMaskCache
                        ? sharedContext.GetCachedCandidateMask(dispatcher, call, hasCallRequirements)
                        : dispatcher.GetCandidateMask(call);
                    // Clears the low bits so the leading transformers, which have already run, are
                    // not taken again. For example, with LeadingFallbackCount 2, a mask of 0b1011
                    // becomes 0b1011 & (~0 << 2) = 0b1000.
                    if (dispatcher.LeadingFallbackCount > 0)
                    {
                        candidateMask &= ulong.MaxValue << dispatcher.LeadingFallbackCount;
                    }

                    while (candidateMask != 0)
                    {
                        // TakeNextForExecution removes the chosen transformer from the mask by ref
                        // and reports its index, so the loop ends once the mask is empty.
                        var transformer = dispatcher.TakeNextForExecution(ref candidateMask, out var transformerIndex);
                        // Class and method names are captured only for transformers that may
                        // change routing keys, because only a rename forces the mask to be
                        // recomputed.
                        var mayChangeKey = dispatcher.MayChangeRoutingKeys(transformerIndex);
                        var beforeClassName = mayChangeKey ? call.MethodInfo.ClassName : null;
                        var beforeMethodName = mayChangeKey ? call.MethodInfo.MethodName : null;
                        if (transformer.Handles(call))
                        {
                            TransformHandledCall(transformer, call, sharedContext);
                        }
                        if (((ProfiledCall)call.Call).Removed)
                            break;
                        // When the names are unchanged, ordinal equality holds and the remaining
                        // mask stays valid.
                        if (!mayChangeKey ||
                            (string.Equals(beforeClassName, call.MethodInfo.ClassName, StringComparison.Ordinal)
                             && string.Equals(beforeMethodName, call.MethodInfo.MethodName, StringComparison.Ordinal)))
                        {
                            continue;
                        }

                        // The cache is keyed by FunctionId; a rename of the call invalidates it
                        // and adds the transformers that now match after this one.
                        sharedContext.InvalidateCandidateMask(call.MethodInfo.FunctionId);
                        candidateMask |= dispatcher.GetCandidateMaskAfter(call, transformerIndex);
                    }
                }

                // Finalise the bundle-level compaction: top-level CleanRemovedCalls walks
                // each thread root once instead of the legacy per-stage replay.
                if (trace is TraceDetails tdFinal)
                {
                    tdFinal.CompactRemovedCalls();
                }
                else
                {
                    trace.CleanRemovedCalls();
                }

                return trace;
            }
            finally
            {
                if (ownsContext)
                {
                    sharedContext.Dispose();
                }
            }
        }

        /// <summary>
        /// Only traces that are TraceDetails release indexes; other ITraceDetails implementations
        /// are skipped.
        /// </summary>
        internal static void ReleaseRemovedCallIndexes(DetailsBundle bundle)
        {
            foreach (var trace in bundle.Traces)
            {
                if (trace is TraceDetails details)
                {
                    details.ReleaseRemovedCallIndexes();
                }
            }
        }

        // Per-transformer exception handling.
        private void TransformHandledCall(
            ITraceTransformer transformer,
            MethodPair call,
            ITransformerContext context)
        {
            // TraceMissingInfoException is rethrown so PostProcess can reject the bundle. Any
            // other exception is tagged in Data with the call's class, method, call Id and
            // InstanceId, then logged, and processing continues with the next transformer.
            try
            {
                transformer.Transform(call, context);
            }
            catch (TraceMissingInfoException)
            {
                throw;
            }
            catch (Exception e)
            {
                e.Data["call.MethodInfo.ClassName"] = call.MethodInfo.ClassName;
                e.Data["call.MethodInfo.MethodName"] = call.MethodInfo.MethodName;
                e.Data["call.Call.Id"] = ((ProfiledCall)call.Call).Id;
                e.Data["call.Call.InstanceId"] = call.Call.InstanceId;
                Logger.LogException(e);
            }
        }

        private void PersistInvalidPayload(DetailsBundle bundle)
        {
            if (string.IsNullOrEmpty(_debugFolder))
                return;

            try
            {
                var path = Path.Combine(_debugFolder, bundle.Key.Replace(":", "-") + ".invalid");
                Logger.Log("Persisting output to " + path);
                File.WriteAllBytes(path, bundle.ToBytes());
            }
            catch (IOException e)
            {
                Logger.LogException(e);
            }
        }
    }
}
