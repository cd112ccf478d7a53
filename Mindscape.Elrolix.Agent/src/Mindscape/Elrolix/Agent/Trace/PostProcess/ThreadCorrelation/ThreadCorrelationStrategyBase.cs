using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Extensions.Logging;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    /// <summary>
    /// Base for strategies that stitch per-thread trace bundles together by matching each thread
    /// exit point to entry points sharing its ThreadCorrelator, then queue finished bundles. Shared
    /// maps are concurrent, but PrimaryThreadContexts is a plain List, so Process, cleanup and
    /// FlushAll must not run at the same time.
    /// </summary>
    public abstract class ThreadCorrelationStrategyBase : IThreadCorrelationStrategy
    {
        private const string LogKey = "ThreadCorrelation";

        private readonly IProcessingQueue<DetailsBundle> _outputQueue;
        private readonly ILogger _logger;
        private readonly IDateProvider _dateProvider;

        public abstract bool Handles(DetailsBundle bundle);

        /// <summary>
        /// Only contexts held here are ever delivered by TryResolveAllAndDeliver or FlushAll; a
        /// context that never lands here leaves only through the synchronous path.
        /// </summary>
        protected readonly List<ThreadCorrelationContext> PrimaryThreadContexts = new List<ThreadCorrelationContext>();
        /// <summary>
        /// One context per correlator; the first context to register a correlator keeps it and
        /// later duplicates are ignored.
        /// </summary>
        protected readonly ConcurrentDictionary<string, ThreadCorrelationContext> ExitPoints = new ConcurrentDictionary<string, ThreadCorrelationContext>();
        /// <summary>
        /// Several contexts may enter on the same correlator, so each key holds a list.
        /// </summary>
        protected readonly ConcurrentDictionary<string, List<ThreadCorrelationContext>> EntryPoints = new ConcurrentDictionary<string, List<ThreadCorrelationContext>>();

        protected ThreadCorrelationStrategyBase(IProcessingQueue<DetailsBundle> outputQueue, ILogger logger, IDateProvider dateProvider)
        {
            _outputQueue = outputQueue;
            _logger = logger;
            _dateProvider = dateProvider;
        }

        public void Process(PostProcessingBundleContext postProcessingContext)
        {
            // A bundle with no exit or entry points is delivered at once and never joins the
            // shared maps.
            ThreadCorrelationContext bundleContext = new ThreadCorrelationContext(postProcessingContext, _dateProvider);

            // If we have a bundle with no thread exit, and one EntryPoint.ThreadExitPoints, then this bundle can be completed already
            if (CheckForAndDeliverSynchronousRequest(bundleContext))
            {
                return;
            }

            SetupContextForCorrelation(bundleContext);
            PerformCorrelation();
            TryResolveAllAndDeliver();
        }

        private bool CheckForAndDeliverSynchronousRequest(ThreadCorrelationContext correlationContext)
        {
            // Any exit or entry point means the bundle must wait for its other half, so it cannot
            // be delivered here.
            if (ContainsDataForCorrelation(correlationContext))
            {
                return false;
            }


            if (correlationContext.ExceptionDeliveryPoints.Count > 0)
            {
                TryResolveExceptionsFromBundle(correlationContext);
            }

            TryDeliverCompletedBundle(correlationContext);
            // Delivering one bundle does not change other contexts, but this still lets any
            // primary context that is now ready go out on the same call.
            TryResolveAllAndDeliver();
            return true;
        }

        protected virtual bool ContainsDataForCorrelation(ThreadCorrelationContext correlationContext)
        {
            return correlationContext.ThreadExitPoints.Count != 0 || correlationContext.ThreadEntryPoints.Count != 0;
        }

        protected virtual void SetupContextForCorrelation(ThreadCorrelationContext correlationContext)
        {
            // A bundle counts as primary if it ran on the primary thread, or if it only hands work
            // to other threads and never receives any; only primaries are delivered later.
            if (correlationContext.Bundle.PrimaryTrace.IsPrimaryThread
                || (correlationContext.ThreadExitPoints.Count > 0 && correlationContext.ThreadEntryPoints.Count == 0))
            {
                PrimaryThreadContexts.Add(correlationContext);
            }

            ExtractThreadExitAndEntryPoints(correlationContext);
        }

        protected void ExtractThreadExitAndEntryPoints(ThreadCorrelationContext correlationContext)
        {
            if (correlationContext.ThreadExitPoints.Count > 0)
            {
                foreach (var exitPoint in correlationContext.ThreadExitPoints)
                {
                    // The ContainsKey check keeps the first owner of a correlator; TryAdd alone
                    // would do the same, so this is only a shortcut.
                    if (!ExitPoints.ContainsKey(exitPoint.ThreadCorrelator))
                    {
                        ExitPoints.TryAdd(exitPoint.ThreadCorrelator, correlationContext);
                    }
                }
            }

            if (correlationContext.ThreadEntryPoints.Count > 0)
            {
                foreach (var entryPoint in correlationContext.ThreadEntryPoints)
                {
                    // Check then TryAdd is not atomic, but the indexer below reads whichever list
                    // ended up stored, so no entry context is lost from the map.
                    if (!EntryPoints.ContainsKey(entryPoint.ThreadCorrelator))
                    {
                        EntryPoints.TryAdd(entryPoint.ThreadCorrelator, new List<ThreadCorrelationContext>(1));
                    }
                    EntryPoints[entryPoint.ThreadCorrelator].Add(correlationContext);
                }
            }
        }

        protected virtual void PerformCorrelation()
        {
            // Matching needs both sides; with either map empty nothing can pair.
            if (EntryPoints.IsEmpty || ExitPoints.IsEmpty)
            {
                return;
            }

            foreach (var threadingEvent in EntryPoints)
            {
                ThreadCorrelationContext exitContext;
                if (ExitPoints.TryGetValue(threadingEvent.Key, out exitContext))
                {
                    foreach (var entryContext in threadingEvent.Value)
                    {
                        // A context that both exits and re-enters on the same correlator would
                        // merge into itself.
                        if (entryContext == exitContext)
                        {
                            continue;
                        }

                        // Select is lazy; this reads entryContext.ThreadExitPoints when the loop
                        // below runs, after MergeInto, so it sees the list as it stands then.
                        var exitCorrelators = entryContext.ThreadExitPoints.Select(x => x.ThreadCorrelator);

                        // Consolidate the entire trace into a single context
                        entryContext.MergeInto(exitContext);

                        // Remove exit points map pointing to the now-merged entry context, since if it wasn't removed, we'll end up in a deadlock
                        foreach (var correlator in exitCorrelators)
                        {
                            ThreadCorrelationContext ignored;
                            ExitPoints.TryRemove(correlator, out ignored);
                        }

                        // Re-add new exit events from the merged context. Any that overlapped should have been removed in the above loop
                        foreach (var exitPoint in exitContext.ThreadExitPoints)
                        {
                            if (!ExitPoints.ContainsKey(exitPoint.ThreadCorrelator))
                            {
                                ExitPoints.TryAdd(exitPoint.ThreadCorrelator, exitContext);
                            }
                        }

                        // Clear out the entry context since it's no longer useful
                        entryContext.Clear();
                    }

                    // Every context on this correlator is now merged, so the key is dropped;
                    // entries without a matching exit stay for a later call or cleanup.
                    List<ThreadCorrelationContext> ignored2;
                    EntryPoints.TryRemove(threadingEvent.Key, out ignored2);
                }
            }
        }

        private void TryResolveAllAndDeliver()
        {
            // Copy first, because ResolveAndDeliverBundle removes items from PrimaryThreadContexts
            // while this loops.
            var processedBundles = PrimaryThreadContexts.ToArray();
            foreach (var threadContext in processedBundles.Where(cxt => cxt.ShouldDeliver()))
            {
                ResolveAndDeliverBundle(threadContext);
            }
        }

        private void ResolveAndDeliverBundle(ThreadCorrelationContext threadContext)
        {
            // Threads are resolved before exceptions, and both before the leftover exit points are
            // dropped, so the merged context still holds everything they need.
            TryResolveThreadsFromBundle(threadContext);
            TryResolveExceptionsFromBundle(threadContext);

            if (threadContext.ThreadExitPoints.Count > 0)
            {
                threadContext.ThreadExitPoints.ForEach(e =>
                {
                    ThreadCorrelationContext ignored;
                    ExitPoints.TryRemove(e.ThreadCorrelator, out ignored);

                    // If we timeout before seeing the exit and known child/timed execution, there will still be a callback
                    // so we should remove it; ThreadId of 0 is the default value
                    if (e.ThreadId == 0)
                    {
                        e.OwningThread.Remove(e);
                    }
                });
            }

            // Remove exceptions without entry/exit events
            var lostEx = threadContext.ExceptionSites.Where(x => x.Call.ExceptionId == -1).ToArray();
            if (lostEx.Length > 0)
            {
                foreach (var ex in lostEx)
                {
                    ex.Trace.Remove(ex.Call);
                }
            }

            TryDeliverCompletedBundle(threadContext);
            PrimaryThreadContexts.Remove(threadContext);
        }

        private void TryResolveExceptionsFromBundle(ThreadCorrelationContext processedContext)
        {
            // Removals are gathered and applied after the loop, since the list cannot change while
            // it is being enumerated.
            var resolvedExceptionDeliveryPoints = new List<ExceptionDeliveryPoint>();

            foreach (var deliveryPoint in processedContext.ExceptionDeliveryPoints)
            {
                try
                {
                    var site = processedContext.ExceptionSites.FirstOrDefault(e => e.Call.InstanceId == deliveryPoint.ExceptionInstanceId);
                    if (site != null)
                    {
                        var exceptionDetail = new ProfiledExceptionDetails { ClassName = deliveryPoint.ClassName };

                        site.Trace.Add(exceptionDetail);

                        site.Call.ExceptionId = exceptionDetail.ExceptionId;
                        site.Call.CorrelationId = deliveryPoint.CorrelationId;

                        // These would not get set without an entry point being tracked
                        if (String.IsNullOrEmpty(site.Trace.ContextId) && !String.IsNullOrEmpty(deliveryPoint.Trace.ContextId))
                        {
                            site.Trace.ContextId = deliveryPoint.Trace.ContextId;
                        }

                        if (String.IsNullOrEmpty(site.Trace.Version) && !String.IsNullOrEmpty(deliveryPoint.Trace.Version))
                        {
                            site.Trace.Version = deliveryPoint.Trace.Version;
                        }

                        resolvedExceptionDeliveryPoints.Add(deliveryPoint);
                    }
                }
                catch (Exception ex)
                {
                    // A delivery point that throws is still marked resolved so it is not retried
                    // on every pass.
                    _logger.LogException(ex);
                    resolvedExceptionDeliveryPoints.Add(deliveryPoint);
                }
            }

            resolvedExceptionDeliveryPoints.ForEach(d => processedContext.ExceptionDeliveryPoints.Remove(d));
        }

        private void TryResolveThreadsFromBundle(ThreadCorrelationContext correlationContext)
        {
            var resolvedThreadingEvents = new List<ProfiledThreadCall>();

            foreach (var exitPoint in correlationContext.ThreadExitPoints)
            {
                try
                {
                    // An exit pairs with an entry only when both ExecutionContextId and CallbackId
                    // agree; the query is lazy and runs in the foreach.
                    var matchedEntry = correlationContext.ThreadEntryPoints.Where(e => e.ExecutionContextId == exitPoint.ExecutionContextId && e.CallbackId == exitPoint.CallbackId);

                    // Frankly, we should always have a thread at this point, so for the thread based entry (not late completed)
                    // we set our understanding of the thread from the matched entry point
                    foreach (var entryPoint in matchedEntry)
                    {
                        // A ThreadId of 0 means no thread was seen yet; timed callbacks always
                        // take the thread of the latest entry, since each firing may use another
                        // thread.
                        if (exitPoint.ThreadId == 0 || (exitPoint.ThreadId != 0 && exitPoint.ThreadingStyle == ThreadingStyle.TimedCallback))
                        {
                            exitPoint.ThreadId = entryPoint.Trace.ThreadId;
                            exitPoint.SequenceNo = entryPoint.Trace.SequenceNo;

                            // Track the spread in timing, in case we're running longer than the timer interval
                            exitPoint.Duration += Math.Min(exitPoint.DurationToNextNeighbour,
                                entryPoint.Trace.EntryPoint.Timestamp - (exitPoint.Timestamp + exitPoint.Duration));

                            // Tasks get funny though, since they can continue asynchonously, so as long as the threading style matches.
                            if (IsThreadAsync(exitPoint, correlationContext))
                            {
                                exitPoint.ThreadingStyle = ThreadingStyle.AsyncCompletion;
                            }

                            entryPoint.Trace.OwnerThreadId = exitPoint.OwningThread.ThreadId;
                            entryPoint.Trace.ThreadingStyle = exitPoint.ThreadingStyle;
                        }

                        if (!String.IsNullOrEmpty(exitPoint.SourceMethod))
                        {
                            var parent = exitPoint.SourceMethod;
                            // Framework methods name a poor caller, so the label uses the thread
                            // that owned the exit instead.
                            if (parent.StartsWith("System."))
                            {
                                parent = $"Thread #{exitPoint.OwningThread.ThreadId}";
                            }

                            var method = $"Thread #{exitPoint.ThreadId} callback from {parent}";
                            // Styles with no case keep the generic "callback from" label.
                            switch (exitPoint.ThreadingStyle)
                            {
                                case ThreadingStyle.NewThread:
                                    method = $"Thread #{exitPoint.ThreadId} started from {parent}";
                                    break;
                                case ThreadingStyle.TimedCallback:
                                    method = $"Thread #{exitPoint.ThreadId} timed callback from {parent}";
                                    break;
                                case ThreadingStyle.Task:
                                    method = $"Thread #{exitPoint.ThreadId} executing Task from {parent}";
                                    break;
                                case ThreadingStyle.TaskContinuation:
                                    method = $"Thread #{exitPoint.ThreadId} executing Task continuation from {parent}";
                                    break;
                                case ThreadingStyle.AsyncCompletion:
                                    method = $"Thread #{exitPoint.ThreadId} async callback from {parent}";
                                    break;
                                case ThreadingStyle.ThreadPool:
                                    method = $"Thread #{exitPoint.ThreadId} queued to thread pool from {parent}";
                                    break;
                            }

                            // Create a fake source method since we cannot track what called into this method
                            // and provide some context about the thread we were on based on the exit event
                            var sourceMethod = new ProfiledMethodInfo
                            {
                                ClassName = "",
                                MethodName = method,
                            };
                            entryPoint.Trace.Add(sourceMethod);

                            // Looked up after the synthetic method is added; it finds the method
                            // of the trace's current entry point.
                            var firstInTrace = entryPoint.Trace.FindMethodInfo(entryPoint.Trace.EntryPoint.FunctionId);

                            // IIS-hosted applications are entered via the Pipeline running on a thread via
                            // ProcessRequestNotification(), so we have some special casing to mimic async entry
                            // when executing in-thread
                            if (firstInTrace != null && firstInTrace.ClassName == "System.Web.Hosting.PipelineRuntime"
                                && firstInTrace.MethodName == "ProcessRequestNotification")
                            {
                                var children = entryPoint.Trace.GetChildrenByParentId(entryPoint.Trace.EntryPoint.Id);
                                // Only a single direct child is rewritten; with none or several
                                // children the trace is left as it is.
                                if (children != null && children.Count == 1 && children[0] is ProfiledMethodCall call)
                                {
                                    // Take the MVC Controller's Entry Point method as the EntryPoint so it is clear to Elrolix our decomposed trace
                                    call.FunctionId = sourceMethod.FunctionId;
                                    call.Source = MethodCallSource.ElrolixClientLibrary; // Conceptually this makes more sense since we were able to omit Thread 0 and mimic this
                                }
                            }
                            else // Otherwise, just change the entry point attributs to reflect the thread details
                            {
                                entryPoint.Trace.EntryPoint.FunctionId = sourceMethod.FunctionId;
                                entryPoint.Trace.EntryPoint.Source = MethodCallSource.ElrolixClientLibrary;
                            }
                        }

                        // TimedCallbacks typically happen many times until a timer is disabled (or a one-off was used)
                        // so we want to keep the exit point around until completed
                        if (exitPoint.ThreadingStyle != ThreadingStyle.TimedCallback || exitPoint.CorrelatesWithASingleThread)
                        {
                            resolvedThreadingEvents.Add(exitPoint);

                            ThreadCorrelationContext ignored;
                            ExitPoints.TryRemove(exitPoint.ThreadCorrelator, out ignored);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                    // A failing exit point is dropped so it cannot fail again on every pass.
                    resolvedThreadingEvents.Add(exitPoint);
                    ThreadCorrelationContext ignored;
                    ExitPoints.TryRemove(exitPoint.ThreadCorrelator, out ignored);
                }
            }

            resolvedThreadingEvents.ForEach(r => correlationContext.ThreadExitPoints.Remove(r));
        }

        private bool IsThreadAsync(ProfiledThreadCall exitPoint, ThreadCorrelationContext context)
        {
            // A completed task already listed in an async monitor links this callback to that
            // chain; its CallbackId is added so further continuations also match.
            if (exitPoint.CompletedTaskId > 0)
            {

                // exitPoint.Thread.Id could be attempting to record the "last" time a thread was used
                // CompletedTaskId is a strong indication that we are continuing from a task on a specific known thread (and over time will include a Thread Id ideally)
                var asyncMonitor = context.AsyncState.FirstOrDefault(x => x.Tasks.Contains(exitPoint.CompletedTaskId));
                if (asyncMonitor != null)
                {
                    asyncMonitor.Tasks.Add(exitPoint.CallbackId);
                    return true;
                }
            }

            // For async, the thread it begins and then the thread it ends could be any other thread, so this needs to update to account for the async range
            var monitor = context.AsyncState.FirstOrDefault(x => x.Threads.Contains(exitPoint.ThreadId) || x.Tasks.Contains(exitPoint.CallbackId));
            return monitor != null;
        }

        private void TryDeliverCompletedBundle(ThreadCorrelationContext context)
        {
            // A context emptied by a merge has no bundle left to deliver.
            if (context.Bundle == null)
            {
                return;
            }

            // Drops this context's keys from both maps so no later bundle can merge into a context
            // that has gone.
            foreach (var entryPoint in context.ThreadEntryPoints)
            {
                List<ThreadCorrelationContext> ignored;
                EntryPoints.TryRemove(entryPoint.ThreadCorrelator, out ignored);
            }

            foreach (var exitPoint in context.ThreadExitPoints)
            {
                ThreadCorrelationContext ignored;
                ExitPoints.TryRemove(exitPoint.ThreadCorrelator, out ignored);
            }

            // Calls removed during resolution are purged before the bundle leaves.
            foreach (var trace in context.Bundle.Traces)
            {
                trace.CleanRemovedCalls();
            }

            _outputQueue.Enqueue(context.Bundle);
        }

        public virtual void PerformPeriodicCleanup()
        {
            // One key list is reused, once for entries and once for exits.
            var entryCandidates = new List<string>();
            var contextCandidates = new HashSet<ThreadCorrelationContext>();
            foreach (var entry in EntryPoints.ToArray())
            {
                foreach (var context in entry.Value)
                {
                    if (context.IsPastMaximumTrackingTime())
                    {
                        entryCandidates.Add(entry.Key);
                        contextCandidates.Add(context);
                        // One expired context is enough to drop the whole correlator.
                        break;
                    }
                }
            }

            entryCandidates.ForEach(x =>
            {
                List<ThreadCorrelationContext> ignored;
                EntryPoints.TryRemove(x, out ignored);
            });

            entryCandidates.Clear();
            foreach (var entry in ExitPoints.ToArray())
            {
                // Stale exit contexts are collected as well, so their primaries can be sent
                // without the missing threads.
                if (entry.Value != null && entry.Value.IsPastMaximumTrackingTime())
                {
                    entryCandidates.Add(entry.Key);
                    contextCandidates.Add(entry.Value);
                }
            }

            entryCandidates.ForEach(x =>
            {
                ThreadCorrelationContext ignored;
                ExitPoints.TryRemove(x, out ignored);
            });

            // In the WebAPI timeout case, the correlation thread may have exceptions, but no exit points; those need to be removed
            // and all the primary bundles need to be evaluated to decide if the time limit has passed and should be forcibly delivered
            foreach (var unmatchedContext in contextCandidates)
            {
                unmatchedContext.RemoveAllUnmatchedExitPoints();
            }

            // Contexts just stripped of unmatched exits may now report ShouldDeliver.
            TryResolveAllAndDeliver();
        }

        /// <summary>
        /// Delivers every primary context whether or not it is ready, e.g. at shutdown.
        /// </summary>
        public void FlushAll()
        {
            var processedBundles = PrimaryThreadContexts.ToArray();
            foreach (var context in processedBundles)
            {
                ResolveAndDeliverBundle(context);
            }
        }
    }
}
