using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public class ThreadCorrelationContext
    {
        private const int MaximumTrackingTimeSeconds = 30;
        private const int MaximumDotNetCoreTrackingTimeSeconds = 10;

        /// <summary>
        /// Provides time instants on demand. Intended to be mocked during unit testing.
        /// </summary>
        private readonly IDateProvider _dateProvider;

        /// <summary>
        /// This container holds the finished (parsed and correlated) DetailsBundle. If it
        /// is not null at the end of processing, it indicates that the processing has been
        /// successfully completed.
        /// </summary>
        private DetailsBundle _bundle;

        private readonly List<ThreadEntryPoint> _threadEntryPoints;
        private readonly List<ProfiledThreadCall> _threadExitPoints;
        private readonly List<ExceptionDeliveryPoint> _exceptionDeliveryPoints;
        private readonly List<ExceptionSite> _exceptionSites;
        private readonly List<AsyncStateCapture> _asyncState;

        /// <summary>
        /// Timestamp of last processing of the context. Used to determine whether we're
        /// past the maximum tracking time for the thread.
        /// </summary>
        private DateTime _lastProcessed;

        public ThreadCorrelationContext(
            PostProcessingBundleContext postProcessingBundleContext,
            IDateProvider dateProvider)
        {
            _dateProvider = dateProvider;
            _lastProcessed = dateProvider.UtcNow;
            _bundle = postProcessingBundleContext.Bundle;
            _threadExitPoints = postProcessingBundleContext.ThreadExitPoints;
            _threadEntryPoints = postProcessingBundleContext.ThreadEntryPoints;
            _exceptionDeliveryPoints = postProcessingBundleContext.ExceptionDeliveryPoints;
            _exceptionSites = postProcessingBundleContext.ExceptionSites;
            // A snapshot of the dictionary values; later changes to the source dictionary are not
            // seen, and merges add to this list.
            _asyncState = postProcessingBundleContext.AsyncState.Values.ToList();
        }

        /// <summary>
        /// Public accessor to inaccessible _bundle variable.
        /// </summary>
        public DetailsBundle Bundle => _bundle;

        /// <summary>
        /// Public accessor to inaccessible _threadEntryPoints variable.
        /// </summary>
        public List<ThreadEntryPoint> ThreadEntryPoints => _threadEntryPoints;

        /// <summary>
        /// Public accessor to inaccessible _threadExitPoints variable.
        /// </summary>
        public List<ProfiledThreadCall> ThreadExitPoints => _threadExitPoints;
        
        /// <summary>
        /// Public accessor to inaccessible _exceptionDeliveryPoints variable.
        /// </summary>
        public List<ExceptionDeliveryPoint> ExceptionDeliveryPoints => _exceptionDeliveryPoints;
        
        /// <summary>
        /// Public accessor to inaccessible _exceptionSites variable.
        /// </summary>
        public List<ExceptionSite> ExceptionSites => _exceptionSites;

        /// <summary>
        /// Public accessor to inaccessible _asyncState variable.
        /// </summary>
        public List<AsyncStateCapture> AsyncState => _asyncState;
        
        /// <summary>
        /// Determine whether the DetailsBundle has been successfully compiled.
        /// </summary>
        public bool ShouldDeliver()
        {
            // .NET Core traces also wait for async state to drain, but give up after 10 seconds
            // instead of the 30 used otherwise.
            if (Bundle?.PrimaryTrace?.LanguageType == LanguageType.DotNetCore)
            {
                // All is true on an empty list, so a bundle with no exit points is deliverable at
                // once when no async state is held.
                if (ThreadExitPoints.All(p => p.MatchedWithEntryPoint) && AsyncState.Count == 0)
                {
                    return true;
                }
                if (_lastProcessed.AddSeconds(MaximumDotNetCoreTrackingTimeSeconds) < _dateProvider.UtcNow)
                {
                    return true;
                }
                return false;
            }

            if (ThreadExitPoints.All(p => p.MatchedWithEntryPoint))
            {
                return true;
            }

            return IsPastMaximumTrackingTime();
        }
        
        /// <summary>
        /// Determine whether the DetailsBundle has been exceeded the maximum time spent tracking.
        /// </summary>
        public bool IsPastMaximumTrackingTime()
        {
            // Strictly later than last processing plus 30 seconds; exactly at the limit is not yet
            // past it.
            if (_lastProcessed.AddSeconds(MaximumTrackingTimeSeconds) < _dateProvider.UtcNow)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Merge the content of two contexts, updating both to contain the merged result.
        /// </summary>
        public void MergeInto(ThreadCorrelationContext other)
        {
            if (Bundle == null || other.Bundle == null)
            {
                return;
            }

            if (Bundle.ProcessId != other.Bundle.ProcessId)
            {
                // Merging bundles from different processes is refused outright; the per-process
                // worker keys strategies by ProcessId, so a mismatch means a context reached the
                // wrong strategy.
                throw new InvalidOperationException(
                    $"Unable to merge Bundle for process {Bundle.ProcessId} " +
                    $"into Bundle for process {other.Bundle.ProcessId}");
            }

            // Traces already present in the target are not added again, so repeated merges do not
            // duplicate them.
            foreach (var trace in _bundle.Traces)
            {
                if (!other.Bundle.ThreadTraces.Contains(trace))
                    other.Bundle.ThreadTraces.Add(trace);
            }
        
            // Restore the correct ordering of the traces
            other.Bundle.ThreadTraces.Sort((t1, t2) => t1.Timestamp.CompareTo(t2.Timestamp));
            
            // Just add all container items from other objects that have been used in this context
            other.ThreadEntryPoints.AddRange(_threadEntryPoints);
            // Unlike traces, these lists are appended without a duplicate check.
            other.ThreadExitPoints.AddRange(_threadExitPoints);
            other.ExceptionSites.AddRange(_exceptionSites);
            other.ExceptionDeliveryPoints.AddRange(_exceptionDeliveryPoints);

            // async state - merge or add
            foreach (var atc in _asyncState)
            {
                // Async captures with the same Id are combined; the higher State wins, so State
                // only ever moves forward.
                var existingState = other.AsyncState.FirstOrDefault(x => x.Id == atc.Id);
                if (existingState != null)
                {
                    existingState.Tasks.AddRange(atc.Tasks);
                    existingState.Threads.AddRange(atc.Threads);
                    if (atc.State > existingState.State)
                    {
                        existingState.State = atc.State;
                    }
                }
                else
                {
                    // The capture object itself is shared with the target, not copied.
                    other.AsyncState.Add(atc);
                }
            }

            // Post-merge processing, scan for and consolidate the special case of a callback
            // where profiler logging has come from both sides of the callback (i.e. both
            // Elrolix.Profiler.Loader.dll and Elrolix.Profiler.Callback.dll), whereby mid-callback
            // Exit and Enter log events have logged the "real" thread ID for both calls. This
            // results in both traces sharing the same ContextID.
            foreach (var grp in other.ThreadExitPoints.GroupBy(t => t.ContinuationId))
            {
                // A ContinuationId of zero groups every exit point that has no continuation, so it
                // is skipped rather than treated as one callback pair.
                if (grp.Key == 0)
                {
                    continue;
                }

                // Only an exact pair is consolidated; groups of one or three or more are left
                // untouched.
                if (grp.Count() == 2)
                {
                    ProfiledThreadCall entryExitPoint = null;
                    ProfiledThreadCall exitExitPoint = null!;
                    foreach (var threadExit in grp)
                    {
                        // The exit point whose ExecutionContextId is zero is the one kept, and it
                        // takes the other's ExecutionContextId; the non-zero one is removed from
                        // its owning thread and from the list.
                        if (threadExit.ExecutionContextId == 0)
                        {
                            entryExitPoint = threadExit;
                        }
                        else
                        {
                            exitExitPoint = threadExit;
                        }
                    }

                    // Both sides must be found; two zero or two non-zero ExecutionContextIds leave
                    // the pair as it is.
                    if (entryExitPoint != null && exitExitPoint != null)
                    {
                        entryExitPoint.UpdateThreadCorrelator(
                            exitExitPoint.ExecutionContextId,
                            entryExitPoint.CallbackId);
                        entryExitPoint.SourceMethod = "Thread #" + entryExitPoint.OwningThread.ThreadId;

                        exitExitPoint.OwningThread.Remove(exitExitPoint);
                        other.ThreadExitPoints.Remove(exitExitPoint);    
                    }
                }
            }
            
            // Record context time so we know how long it's been since we processed it
            other._lastProcessed = _dateProvider.UtcNow;
            
            // Post-merge processing to retrospectively mark exit points as having matches
            // to allow us to determine whether the thread correlation is complete.
            other.MarkMatchingExitPoints();
        }

        /// <summary>
        /// When two Thread Entry/Exit intervals are merged (or when a thread-run is completed) we
        /// need to be able to determine whether we are expecting more exit points within the
        /// context of the merged thread. This will be true if the exit points we have are incomplete,
        /// that is, they don't have matching thread entry points. If this is not true this method
        /// has no effect.
        /// </summary>
        private void MarkMatchingExitPoints()
        {
            // Only flips unmatched points to matched; a point once marked is never cleared here.
            foreach (var exitPoint in ThreadExitPoints.Where(p => p.MatchedWithEntryPoint == false))
            {
                if (ThreadEntryPoints.Any(p => p.ThreadCorrelator == exitPoint.ThreadCorrelator))
                {
                    exitPoint.MatchedWithEntryPoint = true;
                }
            }
        }

        /// <summary>
        /// Remove all exit points that don't have matches. This is used by the Evict Strategy.
        /// </summary>
        public void RemoveAllUnmatchedExitPoints()
        {
            ThreadExitPoints.RemoveAll(p => p.MatchedWithEntryPoint == false);
        }
        
        /// <summary>
        /// Clear all containers so that GC can clean up any referenced objects.
        /// </summary>
        internal void Clear()
        {
            // The async state list is not cleared here; after this call Bundle is null, so
            // MergeInto on this context returns without effect.
            _threadEntryPoints.Clear();
            _threadExitPoints.Clear();
            _exceptionSites.Clear();
            _exceptionDeliveryPoints.Clear();
            _bundle = null;
        }
    }
}
