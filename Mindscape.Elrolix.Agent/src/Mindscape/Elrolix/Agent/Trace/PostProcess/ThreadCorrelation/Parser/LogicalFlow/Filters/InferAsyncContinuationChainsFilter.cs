/*
 * Walks a root frame's flattened execution path and relabels PushContinuation and
 * ExecutionContextIdentified frames as inferred AsyncCallbackScheduled or
 * AsyncCallbackContinuationAdded, setting InferredAsyncCallback on each one changed. Apply makes
 * one pass that relabels continuation pushes and records scheduling boundaries. It then tries to
 * relabel an execution-context frame just before an explicit enqueue. Only if that finds nothing
 * does it relabel execution-context frames after the later of two boundaries.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class InferAsyncContinuationChainsFilter {
        public void Apply(ParsedFrame root) {
            if (root == null) {
                throw new ArgumentNullException("root");
            }
            // Only runtimes whose major version is known and at least 10 are processed. A missing
            // RuntimeDetails or version returns at once.
            int? runtimeMajorVersion = root.OwningTrace.RuntimeDetails?.RuntimeVersion?.Major;
            if (!runtimeMajorVersion.HasValue || runtimeMajorVersion.Value < 10) {
                return;
            }
            if (root.ExecutionPathCount == 0) {
                root.BuildExecutionPath();
            }
            // Created lazily. It holds continuation task ids already scheduled earlier in the
            // path, so a later push for one of those tasks becomes a continuation addition rather
            // than a fresh schedule.
            HashSet<long> scheduledContinuations = null;
            int schedulingBoundaryIndex = -1;
            bool containsCallbackExecution = false;
            bool containsEntryPoint = false;
            for (int i = 0; i < root.ExecutionPathCount; i++) {
                ParsedFrame current = root.GetExecutionPathFrame(i);
                switch (current.Action) {
                    case FrameAction.CallbackExecution:
                        containsCallbackExecution = true;
                        break;
                    case FrameAction.EntryPoint:
                        containsEntryPoint = true;
                        break;
                    // The last enqueue, IO callback or timer delay seen sets the scheduling
                    // boundary, overwriting any earlier one.
                    case FrameAction.EnqueueTaskToThreadPool:
                    case FrameAction.IOCallbackScheduled:
                    case FrameAction.TimerDelay:
                        schedulingBoundaryIndex = i;
                        break;
                }
                if (current.Action == FrameAction.AsyncCallbackScheduled || current.Action == FrameAction.AsyncCallbackContinuationAdded) {
                    if (current.ContinuationTaskId != 0L) {
                        if (scheduledContinuations == null) {
                            scheduledContinuations = new HashSet<long>();
                        }
                        scheduledContinuations.Add(current.ContinuationTaskId);
                    }
                } else if (current.Action == FrameAction.PushContinuation && current.TaskInstanceId != 0L && current.ContinuationTaskId != 0L) {
                    // A push with both ids is relabelled only when three things hold. It is not
                    // under a ContinueWith frame. Its task does not run again later in the path.
                    // No later sibling enqueues its continuation to the thread pool.
                    if (current.Parent?.Action != FrameAction.AsyncContinuationContinueWith &&
                        !ResumesInCurrentFragment(root, i + 1, current.TaskInstanceId) &&
                        !SchedulesContinuationInCurrentFragment(root, i + 1, current)) {
                        // Example: if an earlier frame recorded continuation id 42 and this push
                        // has TaskInstanceId 42, it becomes AsyncCallbackContinuationAdded;
                        // otherwise it becomes AsyncCallbackScheduled. Its own continuation id is
                        // then added for later pushes to match.
                        current.Action = scheduledContinuations?.Contains(current.TaskInstanceId) == true
                            ? FrameAction.AsyncCallbackContinuationAdded
                            : FrameAction.AsyncCallbackScheduled;
                        current.InferredAsyncCallback = true;
                        if (scheduledContinuations == null) {
                            scheduledContinuations = new HashSet<long>();
                        }
                        scheduledContinuations.Add(current.ContinuationTaskId);
                    }
                }
            }
            // Only the later boundary matters; for example, boundaries 4 and 7 start the callback
            // search at index 8.
            int awaitedTaskRunBoundaryIndex = FindAwaitedTaskRunSetupBoundary(root);
            // The explicit-enqueue inference takes precedence, and the boundary-based inference
            // runs only when it relabelled nothing.
            if (!InferExecutionContextBeforeExplicitEnqueue(root)) {
                InferExecutionContextCallback(root, Math.Max(schedulingBoundaryIndex, awaitedTaskRunBoundaryIndex), containsCallbackExecution, containsEntryPoint);
            }
        }

        /// <summary>
        /// Returns the path index at which an awaited Task.Run setup ends, or -1 when there is
        /// none.
        /// </summary>
        private static int FindAwaitedTaskRunSetupBoundary(ParsedFrame root) {
            int boundaryIndex = -1;
            ParsedFrame awaitingParent = null;
            // Looks for an execution-context frame directly under Task.Run that has a grandparent.
            // It must be followed immediately in the path by a GetAwaiter with a task id under
            // that same grandparent. The last such match wins. Stopping one short of the end keeps
            // i + 1 valid.
            for (int i = 0; i + 1 < root.ExecutionPathCount; i++) {
                ParsedFrame current = root.GetExecutionPathFrame(i);
                if (current.Action == FrameAction.ExecutionContextIdentified && current.ExecutionContextId != 0L) {
                    if (current.Parent?.MethodInfo?.FullName == "System.Threading.Tasks.Task::Run" && current.Parent.Parent != null) {
                        ParsedFrame next = root.GetExecutionPathFrame(i + 1);
                        if (next.Action == FrameAction.GetAwaiter && next.TaskInstanceId != 0L && ReferenceEquals(next.Parent, current.Parent.Parent)) {
                            boundaryIndex = i + 1;
                            awaitingParent = next.Parent;
                        }
                    }
                }
            }
            // Extends the boundary over a following run of ExecutionContextIdentified frames that
            // share the awaiting parent.
            for (; boundaryIndex + 1 < root.ExecutionPathCount; boundaryIndex++) {
                ParsedFrame following = root.GetExecutionPathFrame(boundaryIndex + 1);
                if (following.Action != FrameAction.ExecutionContextIdentified || !ReferenceEquals(following.Parent, awaitingParent)) {
                    break;
                }
            }
            return boundaryIndex;
        }

        /// <summary>
        /// Finds a thread-pool enqueue with a task id whose task was pushed earlier as a
        /// continuation by a sibling. It then relabels the nearest earlier
        /// ExecutionContextIdentified sibling with a non-zero id. Returns true only when a frame
        /// was relabelled.
        /// </summary>
        private static bool InferExecutionContextBeforeExplicitEnqueue(ParsedFrame root) {
            for (int i = 0; i < root.ExecutionPathCount; i++) {
                ParsedFrame enqueueFrame = root.GetExecutionPathFrame(i);
                if (enqueueFrame.Action != FrameAction.EnqueueTaskToThreadPool || enqueueFrame.TaskInstanceId == 0L) {
                    continue;
                }
                for (int j = i - 1; j >= 0; j--) {
                    ParsedFrame continuationFrame = root.GetExecutionPathFrame(j);
                    if (continuationFrame.Action == FrameAction.PushContinuation &&
                        continuationFrame.ContinuationTaskId == enqueueFrame.TaskInstanceId &&
                        ReferenceEquals(continuationFrame.Parent, enqueueFrame.Parent)) {
                        // Walks back only while the path frames share the push's parent; the first
                        // frame under another parent ends the search.
                        for (int k = j - 1; k >= 0; k--) {
                            ParsedFrame sibling = root.GetExecutionPathFrame(k);
                            if (!ReferenceEquals(sibling.Parent, continuationFrame.Parent)) {
                                break;
                            }
                            if (sibling.Action == FrameAction.ExecutionContextIdentified && sibling.ExecutionContextId != 0L) {
                                sibling.Action = FrameAction.AsyncCallbackScheduled;
                                sibling.InferredAsyncCallback = true;
                                return true;
                            }
                        }
                        // Only the nearest matching push is tried for each enqueue. If it yields
                        // nothing, the next enqueue is examined.
                        break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Relabels an ExecutionContextIdentified frame with a non-zero id found after the
        /// boundary. A frame qualifies only if everything after it is Ignore,
        /// ExecutionContextIdentified or GetAwaiter. Npgsql handoffs skip that suffix test.
        /// </summary>
        private static void InferExecutionContextCallback(ParsedFrame root, int schedulingBoundaryIndex, bool containsCallbackExecution, bool containsEntryPoint) {
            if (schedulingBoundaryIndex < 0 && !containsCallbackExecution && !containsEntryPoint) {
                return;
            }
            // A boundary at index 5 starts the scan at 6, and a boundary of -1 starts it at 0.
            int startIndex = schedulingBoundaryIndex >= 0 ? schedulingBoundaryIndex + 1 : 0;
            for (int i = startIndex; i < root.ExecutionPathCount; i++) {
                ParsedFrame current = root.GetExecutionPathFrame(i);
                if (current.Action == FrameAction.AsyncCallbackScheduled) {
                    continue;
                }
                bool isNpgsqlHandoff = IsNpgsqlIoHandoff(current);
                if (current.Action != FrameAction.ExecutionContextIdentified || current.ExecutionContextId == 0L) {
                    continue;
                }
                if (!isNpgsqlHandoff && !IsContinuationSetupSuffix(root, i + 1)) {
                    continue;
                }
                current.Action = FrameAction.AsyncCallbackScheduled;
                current.InferredAsyncCallback = true;
                // A non-Npgsql match ends the method, so at most one such frame is relabelled. An
                // Npgsql match keeps scanning.
                if (!isNpgsqlHandoff) {
                    return;
                }
                // After an Npgsql handoff, the following Ignore, execution-context and GetAwaiter
                // frames are skipped. The next candidate is therefore sought only after a frame
                // with some other action.
                while (i + 1 < root.ExecutionPathCount) {
                    FrameAction nextAction = root.GetExecutionPathFrame(i + 1).Action;
                    if (nextAction != FrameAction.Ignore && nextAction != FrameAction.ExecutionContextIdentified && nextAction != FrameAction.GetAwaiter) {
                        break;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Compares the parent method's class name ordinally against the Npgsql. prefix. A missing
        /// parent, method info or class name gives false.
        /// </summary>
        private static bool IsNpgsqlIoHandoff(ParsedFrame frame) {
            return frame.Parent?.MethodInfo?.ClassName?.StartsWith("Npgsql.", StringComparison.Ordinal) ?? false;
        }

        /// <summary>
        /// An empty range, such as one starting at the path end, counts as true.
        /// </summary>
        private static bool IsContinuationSetupSuffix(ParsedFrame root, int startIndex) {
            for (int i = startIndex; i < root.ExecutionPathCount; i++) {
                FrameAction action = root.GetExecutionPathFrame(i).Action;
                if (action != FrameAction.Ignore && action != FrameAction.ExecutionContextIdentified && action != FrameAction.GetAwaiter) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Frames with the same task id but other actions are passed over.
        /// </summary>
        private static bool ResumesInCurrentFragment(ParsedFrame root, int startIndex, long taskInstanceId) {
            for (int i = startIndex; i < root.ExecutionPathCount; i++) {
                ParsedFrame current = root.GetExecutionPathFrame(i);
                if (current.TaskInstanceId != taskInstanceId) {
                    continue;
                }
                switch (current.Action) {
                    case FrameAction.StateMachineExecutionStage:
                    case FrameAction.CompletesTask:
                    case FrameAction.ExecuteTaskFromThreadPool:
                    case FrameAction.CallbackExecution:
                    case FrameAction.StateMachineExecutedToCompletion:
                    case FrameAction.TimerCallbackCompletesTask:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches only an enqueue of the push's continuation task under the push's own parent.
        /// </summary>
        private static bool SchedulesContinuationInCurrentFragment(ParsedFrame root, int startIndex, ParsedFrame continuation) {
            for (int i = startIndex; i < root.ExecutionPathCount; i++) {
                ParsedFrame current = root.GetExecutionPathFrame(i);
                if (current.Action == FrameAction.EnqueueTaskToThreadPool &&
                    current.TaskInstanceId == continuation.ContinuationTaskId &&
                    ReferenceEquals(current.Parent, continuation.Parent)) {
                    return true;
                }
            }
            return false;
        }
    }
}
