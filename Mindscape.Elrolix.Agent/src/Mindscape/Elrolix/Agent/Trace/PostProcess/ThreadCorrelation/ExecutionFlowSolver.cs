/*
 * Rebuilds one end-to-end execution flow from a set of per-thread trace fragments. It starts at
 * the origin's first entry-point frame and follows async callbacks, thread-pool work, timers, IO
 * completions, execution-context switches and MCP requests into other fragments.
 * WalkExecutionFragment reads one fragment's execution path frame by frame, records steps, and
 * keeps a stack of task ids that are still waiting for a completion; completion frames are matched
 * against that stack. When a frame hands work off, IdentifyConnectionCandidate picks matching
 * unused fragments and the walk recurses into each one in timestamp order. The task stack, the
 * visited-task set and the remaining and used fragment lists are shared by every level of that
 * recursion, so a child walk's pushes, pops and consumed fragments are seen by its parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    /// <summary>
    /// Holds no per-solve state in fields apart from the attempt counter; everything a solve needs
    /// is created in Solve and passed down the recursive walk as arguments.
    /// </summary>
    public class ExecutionFlowSolver : IExecutionFlowSolver
    {
        /// <summary>
        /// Default scan window for candidate fragments in IdentifyConnectionCandidate: at most this
        /// many leading frames are tested, and a frame is skipped if its CallId exceeds the
        /// fragment's first CallId plus this value.
        /// </summary>
        private const int HighestFrameNumberToAssessForAsyncConnections = 12;
        /// <summary>
        /// Recursion limit for WalkExecutionFragment. The origin walk runs at depth 0 and each
        /// followed connection adds 1, so depth 1025 throws ExecutionFlowSolverException, which
        /// Solve catches and reports as a failed solve.
        /// </summary>
        private const int MaximumFragmentTraversalDepth = 1025;

        /// <summary>
        /// Shared across all calls on this instance and advanced with Interlocked.Increment, so
        /// concurrent solves get distinct ids; the first solve receives 2 because the counter
        /// starts at 1.
        /// </summary>
        private long _attemptId = 1;

        /// <summary>
        /// Convenience overload: builds the ignored-task set from the origin plus every fragment
        /// before delegating. The HashSet collapses ids that several fragments report into one
        /// entry.
        /// </summary>
        public ExecutionFlowSolverResult Solve(CorrelationFragment origin, List<CorrelationFragment> fragments, ICorrelationExplainer explainer)
        {
            // Seeding the set from the origin and then adding fragment ids means an id ignored
            // anywhere is ignored throughout the whole solve.
            var ignoredTaskIds = new HashSet<long>(origin.IgnoredTaskIds);

            foreach (var fragment in fragments)
            {
                foreach (var taskId in fragment.IgnoredTaskIds)
                {
                    ignoredTaskIds.Add(taskId);
                }
            }
            return Solve(origin, fragments, ignoredTaskIds, explainer);
        }

        /// <summary>
        /// Entry point for a solve. The fragments list is used directly as the walk's remaining
        /// list, so fragments consumed by connections are removed from the caller's list in place.
        /// A solve succeeds only when the top-level walk reports solved and either the shared stack
        /// has been fully drained or the last recorded step is an Exception frame.
        /// </summary>
        public ExecutionFlowSolverResult Solve(CorrelationFragment origin, List<CorrelationFragment> fragments, HashSet<long> ignoredTaskIds, ICorrelationExplainer explainer)
        {
            if (origin == null)
            {
                throw new ArgumentNullException("No origin has been supplied");
            }

            // Each solve gets its own id, so explainer messages from overlapping solves can be
            // told apart.
            var attemptId = Interlocked.Increment(ref _attemptId);

            ParsedFrame initialEntryFrame = null;
            // The first EntryPoint frame in the origin's path becomes the root of the top-level
            // walk; later entry points are ignored here, and a path with none is an error rather
            // than a failed result.
            for (var i = 0; i < origin.ExecutionPath.Length; i++)
            {
                var frame = origin.ExecutionPath[i];
                if (frame.Action == FrameAction.EntryPoint)
                {
                    initialEntryFrame = frame;
                    break;
                }
            }

            if (initialEntryFrame == null)
            {
                throw new InvalidOperationException("No entrypoint has been located");
            }

            // Shared task-id stack for the whole solve: ids are pushed when a continuation becomes
            // pending and popped when the matching completion is seen, across every recursive
            // walk.
            var stack = new Stack<long>();
            // Tasks already accounted for. Completion and scheduling frames for these ids are
            // skipped, which stops the same task being matched or followed twice in different
            // fragments.
            var visitedTaskIds = new HashSet<long>();
            // Fragments consumed by followed connections, in the order they were entered; the
            // capacity only avoids regrowth, since no more than every fragment can be used.
            var used = new List<CorrelationFragment>(fragments.Count);

            if (explainer != null)
            {
                explainer.Explain(attemptId, CorrelationExplainGroup.SolveStarted,
                    $"Origin: {origin.Key}, Fragments: {fragments.Count}, Entrypoint: {initialEntryFrame}, IgnoredTaskIds: [{string.Join(",", ignoredTaskIds.Select(t => t.ToString()))}]");
            }

            try
            {
                // Top-level walk at depth 0 with no scoping task id, so the scoping-completion
                // rule in the CompletesTask case cannot apply at this level.
                var walk = WalkExecutionFragment(attemptId, origin, initialEntryFrame, fragments, used, stack, ignoredTaskIds, visitedTaskIds, explainer);
                // Example: a walk that solved but left ids 12 and 15 on the stack fails unless its
                // final step is an Exception frame; a solved walk with an empty stack succeeds
                // regardless of how it ended.
                if (walk is {Solved: true} && (stack.Count == 0 || walk.Flow[^1].Frame.Action == FrameAction.Exception))
                {
                    if (explainer != null)
                    {
                        explainer.Explain(attemptId, CorrelationExplainGroup.SolutionFound, $"Solution contains {walk.Flow.Count} frames");
                    }
                    return new SuccessfulExecutionFlowSolverResult(attemptId, origin, used, walk.Flow);
                }

                if (explainer != null)
                {
                    explainer.Explain(attemptId, CorrelationExplainGroup.SolveFailed, "Stack - [" + string.Join(",", stack.Select(s => s.ToString())) + "]");
                }
            }
            catch (ExecutionFlowSolverException ex)
            {
                // Only ExecutionFlowSolverException (such as the depth limit) is turned into a
                // failed result here; InvalidOperationException from the single-match helpers or
                // NotImplementedException from the frame switch propagate to the caller.
                if (explainer != null)
                {
                    explainer.Explain(attemptId, CorrelationExplainGroup.SolveFailed, "Exception: " + ex.Message);
                }
            }

            // The failed result carries an empty flow, the fragments still left unmatched (the
            // caller's list after in-place removal), and the stack as it stood, which shows which
            // task completions were still pending.
            return new FailedExecutionFlowSolverResult(attemptId, new List<ExecutionFlowStep>(), fragments, stack, ignoredTaskIds, used);
        }

        /// <summary>
        /// Walks one fragment from entryFrame, appending steps and updating the shared stack,
        /// visited set and fragment lists, and recurses whenever a frame connects to another
        /// fragment. Returns solved when the path ends or an ExitPoint is reached, and unsolved on
        /// a continuation mismatch or an unfollowable connection. scopingTaskInstanceId is the task
        /// id handed down by the parent connection, which lets that task's completion in this
        /// fragment be accepted without being on the stack.
        /// </summary>
        private ExecutionFlowSolverResult WalkExecutionFragment(long attemptId, CorrelationFragment current, ParsedFrame entryFrame, List<CorrelationFragment> remaining, List<CorrelationFragment> used, Stack<long> stack, HashSet<long> ignoredTaskIds, HashSet<long> visitedTaskIds, ICorrelationExplainer explainer, long? scopingTaskInstanceId = null, int traversalDepth = 0)
        {
            if (traversalDepth >= MaximumFragmentTraversalDepth)
            {
                throw new ExecutionFlowSolverException($"Correlation traversal exceeded {MaximumFragmentTraversalDepth} fragments");
            }
            // The view reads the entry frame's own execution path, so indexes used below
            // (processIdx, alternateSkipTo, IndexOf) all refer to positions in this one path.
            var executionPath = new ExecutionPathView(entryFrame);
            // Every return from this method builds its result from this list, and the entry frame
            // is always its first element, so a returned Flow is never empty and Flow[^1] can be
            // read directly.
            var steps = new List<ExecutionFlowStep>(executionPath.Count);
            steps.Add(new ExecutionFlowStep(entryFrame));

            // Ids drained from the stack by an Exception frame; a later completion for any of them
            // is skipped rather than treated as a mismatch. Stays null until the first exception
            // with a non-empty stack.
            HashSet<long> silentPoppedTaskInstanceIds = null;
            // Once an Exception frame has been seen, completions for tasks that are neither
            // stacked nor the scoping task are skipped, and a leaf frame no longer triggers the
            // unwind logic below.
            bool hasSeenExceptionfullStop = false;

            // processIdx is not only advanced by the loop: the MultiAwaitCallbackScheduled case
            // and alternateSkipTo can move it forward, and the increment then resumes at the frame
            // after the new position.
            for (var processIdx = 1; processIdx < executionPath.Count; processIdx++)
            {
                var process = executionPath[processIdx];

                // Per-frame state: entryForAlternateSourceTimeline marks a multi-awaiter whose ids
                // must survive unwinding, addedContinuation lists the ids this frame pushed
                // (newest first via Prepend) so they can be unwound, and alternateSkipTo lets a
                // frame fast-forward the walk.
                ParsedFrame entryForAlternateSourceTimeline = null;
                List<long> addedContinuation = null;
                // Cases that end with continue never reach the connection search; those that break
                // always set a concrete type first, so Unknown never reaches the predicate switch.
                var connectionType = ConnectionType.Unknown;
                int? alternateSkipTo = null;

                // Each case either handles the frame locally and continues to the next frame, or
                // breaks to look for another fragment that carries on the work this frame handed
                // off.
                switch (process.Action)
                {
                    // A nested entry point inside the path adds no step; only the walk's own entry
                    // frame is recorded.
                    case FrameAction.EntryPoint:
                        continue;

                    // Bookkeeping frames: they add no step, change no stack state and never start
                    // a connection.
                    case FrameAction.TaskWrapper:
                    case FrameAction.ThreadExit:
                    case FrameAction.ExecutionContextIdentified:
                    case FrameAction.AsyncCallbackContinuationAdded:
                    case FrameAction.SetTaskResult:
                    case FrameAction.GetAwaiter:
                    case FrameAction.IOCallbackCompleted:
                    case FrameAction.TimerDelay:
                    case FrameAction.ConcurrentTaskCallback:
                        continue;
                    
                    // Raw push and pop frames are not used to move the stack; the stack is driven
                    // from the scheduling and completion frames instead, so these are only
                    // reported as DANGLING to the explainer when neither id is ignored.
                    case FrameAction.PushContinuation:
                    case FrameAction.PopContinuation:
                    case FrameAction.RunTaskWrapper:
                        if (!ignoredTaskIds.Contains(process.TaskInstanceId) && !ignoredTaskIds.Contains(process.ContinuationTaskId))
                        {
                            if (explainer == null)
                            {
                                continue;
                            }
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} DANGLING #{process.CallId} {process.Action} ({process.TaskInstanceId} => {process.ContinuationTaskId})");
                        }
                        continue;

                    // Recorded as a step. On .NET 5 and later, if the fragment's multi-await list
                    // holds exactly one frame for this task, its continuation id is pushed (unless
                    // already visited) and then the task id itself, leaving the task on top and
                    // the continuation under it. More than one matching frame throws.
                    case FrameAction.StateMachineEntry:
                        steps.Add(new ExecutionFlowStep(process));
                        if (current.RuntimeVersion?.Major >= 5)
                        {
                            // potentially poppable task
                            var multiTask = FindSingleTaskFrame(current.MultiAwaits, process.TaskInstanceId);
                            if (multiTask != null)
                            {
                                // The ContinueWith might only be a generated code boilerplate
                                //  assertion that the results of the task are an expected
                                //  not null result and the callback lambda is empty
                                var multiAwaiter = FindSingleMultiAwaiter(executionPath, multiTask.ContinuationTaskId);

                                // this means that we're dealing with a
                                // multi-await where we're not the first
                                // task - since only one is occurring at a time
                                // we can remove multi-await accounting from
                                // this context safely
                                if (visitedTaskIds.Contains(multiTask.ContinuationTaskId))
                                {
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} SKIP (multi) #{multiTask.CallId} {multiTask.ContinuationTaskId}");
                                    }
                                }
                                else
                                {
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} PUSH (multi-ex) #{multiTask.CallId} {multiTask.ContinuationTaskId}");
                                    }
                                    // The continuation is marked visited as soon as it is pushed,
                                    // so a second multi-await task sharing it takes the SKIP
                                    // branch and pushes only its own task id.
                                    stack.Push(multiTask.ContinuationTaskId);
                                    Prepend(ref addedContinuation, multiTask.ContinuationTaskId);
                                    visitedTaskIds.Add(multiTask.ContinuationTaskId);
                                }

                                if (explainer != null)
                                {
                                    ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} PUSH (multi) #{multiTask.CallId} {multiTask.TaskInstanceId}");
                                }
                                // Pushed last so this task's completion is the next pop expected;
                                // both pushes are recorded in addedContinuation for later
                                // unwinding.
                                stack.Push(multiTask.TaskInstanceId);
                                Prepend(ref addedContinuation, multiTask.TaskInstanceId);
                            }
                        }
                        continue;

                    case FrameAction.StateMachineExecutionStage:
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // Always recorded as a step. The stack adjustments below run only for .NET 10
                    // and later and only when the callback carries a task id.
                    case FrameAction.CallbackExecution:
                        if (current.RuntimeVersion?.Major >= 10 && process.TaskInstanceId != 0)
                        {
                            // When the parent frame completed a task, that task's continuation id
                            // is treated as a wrapper around this callback: if the wrapper is on
                            // top it is replaced by the callback's task. Example: stack top 40,
                            // parent continuation 40, callback task 41 gives pop 40, mark 40
                            // visited, push 41.
                            if (process.Parent?.Action == FrameAction.CompletesTask)
                            {
                                var wrapperTaskId = process.Parent.ContinuationTaskId;
                                if (!stack.Contains(process.TaskInstanceId))
                                {
                                    if (wrapperTaskId != 0 && stack.Count > 0 && stack.Peek() == wrapperTaskId)
                                    {
                                        stack.Pop();
                                        visitedTaskIds.Add(wrapperTaskId);
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} REPLACE (inferred-wrapper) #{process.CallId} {wrapperTaskId} => {process.TaskInstanceId}");
                                        }
                                    }
                                    else if (stack.Count == 0 && wrapperTaskId != 0 && wrapperTaskId != process.TaskInstanceId)
                                    {
                                        visitedTaskIds.Add(wrapperTaskId);
                                    }
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (inferred-callback) #{process.CallId} {process.TaskInstanceId}");
                                    }
                                    stack.Push(process.TaskInstanceId);
                                }
                            }
                            else
                            {
                                // Without a completing parent, a chained callback replaces the
                                // nearest enclosing callback's task on top of the stack; if that
                                // task is not on top, the stack is left alone.
                                var nearestAncestor = FindNearestCallbackExecutionAncestor(process);
                                if (nearestAncestor != null && stack.Count > 0 && stack.Peek() == nearestAncestor.TaskInstanceId)
                                {
                                    stack.Pop();
                                    visitedTaskIds.Add(nearestAncestor.TaskInstanceId);
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} REPLACE (inferred-callback-chain) #{process.CallId} {nearestAncestor.TaskInstanceId} => {process.TaskInstanceId}");
                                    }
                                    stack.Push(process.TaskInstanceId);
                                }
                            }
                        }
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // An Exception frame drains the entire shared stack, including ids pushed by
                    // parent walks, and remembers them so their later completions in this fragment
                    // are skipped; the exception itself is recorded as a step.
                    case FrameAction.Exception:
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} EXCEPTION #{process.CallId}");
                        }
                        while (stack.Count > 0)
                        {
                            (silentPoppedTaskInstanceIds ??= new HashSet<long>()).Add(stack.Pop());
                        }
                        hasSeenExceptionfullStop = true;
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    case FrameAction.GetMultiAwaiter:
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // Ignore frames are kept in the flow so the ignored work still shows in the
                    // result; only the explainer text differs from plain code execution.
                    case FrameAction.Ignore:
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} IGNORE #{process.CallId} {(process.CallType == ProfiledCallType.Method ? process.MethodInfo.FullName : "#" + process.CallId)} ({process.Call.Duration})");
                        }
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    case FrameAction.CodeExecution:
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} EXECUTE #{process.CallId} {process.MethodInfo.FullName} ({process.Call.Duration})");
                        }
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // If this fragment also holds a matching tool-start frame, the request is
                    // handled locally and no other fragment is searched; otherwise the MCP channel
                    // search runs, and finding nothing fails the walk.
                    case FrameAction.McpRequestStarted:
                        steps.Add(new ExecutionFlowStep(process));
                        if (ContainsMatchingMcpToolStart(current, process))
                        {
                            continue;
                        }

                        connectionType = ConnectionType.McpChannel;
                        break;

                    case FrameAction.McpRequestCompleted:
                    case FrameAction.McpToolStarted:
                    case FrameAction.McpToolCompleted:
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // An exit point ends the walk at once as solved and clears every pending task
                    // id, including those pushed by parent walks; later frames in this path are
                    // not read.
                    case FrameAction.ExitPoint:
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} EXECUTE (exit) #{process.CallId} {process.MethodInfo.FullName} ({process.Call.Duration})");
                        }
                        stack.Clear();
                        steps.Add(new ExecutionFlowStep(process));
                        return new ExecutionFlowSolverResult(attemptId, steps, true);

                    // Blocking waits are recorded but do not change the stack; the awaited work is
                    // matched through its own completion frames.
                    case FrameAction.BlockingOnTaskCompletion:
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} BLOCKING #{process.CallId} ({process.Call.Duration})");
                        }
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // Completion frames are matched against the stack. The checks run in a fixed
                    // order, and the first one that applies decides the outcome: ignored, already
                    // handled, completion before an exception, completion after an exception,
                    // scoping completion, stack pop, and then the empty-stack rules.
                    case FrameAction.CompletesTask:
                    case FrameAction.StateMachineExecutedToCompletion:
                    case FrameAction.CompletesConcurrentTask:
                        // Ignored tasks are dropped without a step or any explainer output.
                        if (ignoredTaskIds.Contains(process.TaskInstanceId))
                        {
                            continue;
                        }

                        // A task already visited, or silently drained by an earlier Exception in
                        // this walk, has already been accounted for, so its completion adds no
                        // step.
                        if (visitedTaskIds.Contains(process.TaskInstanceId) || silentPoppedTaskInstanceIds?.Contains(process.TaskInstanceId) == true)
                        {
                            if (explainer == null)
                            {
                                continue;
                            }

                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (pop/visited) #{process.CallId} {process.TaskInstanceId}");
                            continue;
                        }

                        // A completion with no continuation, not on the stack, and followed (past
                        // any code frames) by an Exception is taken as the faulting task: it is
                        // marked visited and skipped.
                        if (process.ContinuationTaskId == 0 && !stack.Contains(process.TaskInstanceId) && NextNonCodeFrameIsException(executionPath, processIdx + 1))
                        {
                            visitedTaskIds.Add(process.TaskInstanceId);
                            if (explainer == null)
                            {
                                continue;
                            }
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (pop/ex-next) #{process.CallId} {process.TaskInstanceId}");
                            continue;
                        }

                        // After an exception, unexpected completions are marked visited and
                        // dropped, except for the task that scoped this walk, which still gets the
                        // scoping check below.
                        if (hasSeenExceptionfullStop && !stack.Contains(process.TaskInstanceId) && process.TaskInstanceId != scopingTaskInstanceId)
                        {
                            // we've already seen an unusual bit of execution - the continuation has suddenly stopped, usually before an Exception
                            visitedTaskIds.Add(process.TaskInstanceId);
                            if (explainer == null)
                            {
                                continue;
                            }

                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (pop/ex-occurred) #{process.CallId} {process.TaskInstanceId}");
                            continue;
                        }

                        // Accepts the completion of the task handed down by the parent connection
                        // even though it is not stacked, but only when it is the last frame, all
                        // later frames are completions, or this walk was entered through a timer
                        // callback or a thread-pool task execution.
                        if (!stack.Contains(process.TaskInstanceId) && scopingTaskInstanceId.HasValue && scopingTaskInstanceId == process.TaskInstanceId && (processIdx == executionPath.Count - 1 || AllFramesCompleteTasks(executionPath, processIdx) || entryFrame.Action == FrameAction.TimerCallbackCompletesTask || entryFrame.Action == FrameAction.ExecuteTaskFromThreadPool))
                        {
                            visitedTaskIds.Add(process.TaskInstanceId);
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP (ambient/scoping) #{process.CallId} {process.TaskInstanceId}");
                            }
                            steps.Add(new ExecutionFlowStep(process));
                            continue;
                        }

                        // The normal case: a pending task exists, so this completion is expected
                        // to match the stack top or a deeper entry.
                        if (stack.Count > 0)
                        {
                            // When the completion frame is the walk's own entry frame and another
                            // task is on top, it is skipped so the entry does not pop a task it
                            // did not start.
                            if (process == entryFrame && stack.Peek() != process.TaskInstanceId)
                            {
                                if (explainer == null)
                                {
                                    continue;
                                }
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (pop/entry) #{process.CallId} {process.TaskInstanceId}");
                                continue;
                            }

                            // Popped before comparing; every branch below that continues without a
                            // match must either push it back or leave it deliberately removed.
                            var stackPop = stack.Pop();
                            if (stackPop != process.TaskInstanceId)
                            {
                                // A completion for an id deeper in the stack silently unwinds
                                // everything above it. Example: stack top to bottom [7, 5, 3] and
                                // completion 3 pops 7 and 5 (both marked visited), then 3, leaving
                                // the stack empty of those three.
                                if (stack.Contains(process.TaskInstanceId))
                                {
                                    while (stackPop != process.TaskInstanceId)
                                    {
                                        // we must be skipping a frame to get back to the task in question
                                        visitedTaskIds.Add(stackPop);
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP (silent) {stackPop}");
                                        }
                                        stackPop = stack.Pop();
                                    }
                                }
                                else
                                {
                                    // If the very next frame completes the popped id, the pop was
                                    // early: the id is put back and this completion adds no step
                                    // and is not marked visited.
                                    if (processIdx < executionPath.Count - 1)
                                    {
                                        var nextFrame = executionPath[processIdx + 1];
                                        if (nextFrame.Action == FrameAction.CompletesTask && nextFrame.TaskInstanceId == stackPop)
                                        {
                                            // we've accidentally forced a bad pop - put it back we'll visit it later
                                            stack.Push(stackPop);
                                            continue;
                                        }
                                    }
                                    // Same lookahead across one thread-pool enqueue: a completion
                                    // of the popped id two frames ahead also restores it.
                                    if (processIdx < executionPath.Count - 2)
                                    {
                                        var nextNextFrame = executionPath[processIdx + 2];
                                        if (executionPath[processIdx + 1].Action == FrameAction.EnqueueTaskToThreadPool && nextNextFrame.Action == FrameAction.CompletesTask && nextNextFrame.TaskInstanceId == stackPop)
                                        {
                                            // we've accidentally forced a bad pop - put it back we'll visit it later
                                            stack.Push(stackPop);
                                            continue;
                                        }
                                    }

                                    // A completion for a task whose own state machine encloses
                                    // this frame is marked visited and accepted; the id popped
                                    // above is not restored and is only mentioned in the explainer
                                    // text.
                                    if (HasStateMachineAncestor(process, process.TaskInstanceId))
                                    {
                                        visitedTaskIds.Add(process.TaskInstanceId);
                                        if (explainer == null)
                                        {
                                            continue;
                                        }
                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP #{process.CallId} (external-state-machine) {process.TaskInstanceId} (popped {stackPop})");
                                        continue;
                                    }

                                    // If every later frame is a completion for an id not on the
                                    // stack, all of them are marked visited so the loop skips them
                                    // as they come up. On the last frame the range is empty and
                                    // the check passes trivially. The popped id is not restored in
                                    // this branch.
                                    if (processIdx <= executionPath.Count - 1 && RemainingFramesAreUnstackedCompletions(executionPath, processIdx + 1, stack))
                                    {
                                        for (int trail = processIdx + 1; trail < executionPath.Count; trail++)
                                        {
                                            visitedTaskIds.Add(executionPath[trail].TaskInstanceId);
                                            if (explainer != null)
                                            {
                                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSHPOP #{executionPath[trail].CallId} {executionPath[trail].TaskInstanceId}");
                                            }
                                        }
                                        continue;
                                    }

                                    if (explainer != null)
                                    {
                                        explainer.Explain(attemptId, CorrelationExplainGroup.ExecutionStep, $"Mismatch in continuation chain at #{process.CallId}, expected {stackPop} was {process.TaskInstanceId}, {current.Key} STACK [{string.Join(",", stack.Select(s => s))}]");
                                    }

                                    // No rule explained the mismatch, so this fragment cannot be
                                    // part of the flow; the parent decides whether to recover or
                                    // fail.
                                    return new ExecutionFlowSolverResult(attemptId, steps, false);
                                }
                            }

                            // Reached by a direct match with the stack top or after the deep
                            // unwind above; in both cases the completed id ends up visited.
                            visitedTaskIds.Add(stackPop);
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP #{process.CallId} {process.TaskInstanceId}");
                            }
                        }
                        else
                        {
                            // An empty stack is allowed only for completions nested under an entry
                            // point in a fragment that holds the entry point, or under this task's
                            // own state machine.
                            var hasEntryPointAncestor = false;
                            var hasOwnStateMachineAncestor = false;
                            for (var ancestor = process.Parent; ancestor != null; ancestor = ancestor.Parent)
                            {
                                if (ancestor.Action == FrameAction.EntryPoint)
                                {
                                    hasEntryPointAncestor = true;
                                }

                                if ((ancestor.Action == FrameAction.StateMachineExecutionStage || ancestor.Action == FrameAction.StateMachineExecutedToCompletion) && ancestor.TaskInstanceId == process.TaskInstanceId)
                                {
                                    hasOwnStateMachineAncestor = true;
                                }
                            }

                            // A completion on the direct path below the entry point is skipped
                            // without being marked visited or recorded.
                            if (current.ContainsEntrypoint && hasEntryPointAncestor)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (pop/direct-line-to-entry) {process.TaskInstanceId}");
                                continue;
                            }

                            // The completing task's own state machine encloses this frame, so the
                            // completion is accepted as visited but not recorded as a step.
                            if (hasOwnStateMachineAncestor)
                            {
                                visitedTaskIds.Add(process.TaskInstanceId);
                                if (explainer == null)
                                {
                                    continue;
                                }
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP #{process.CallId} (external-state-machine) {process.TaskInstanceId}");
                                continue;
                            }

                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"Mismatch in continuation chain at {current.Key} #{process.CallId}, have {process.TaskInstanceId} but the stack was empty");
                            }

                            // A completion with nothing pending and no enclosing explanation fails
                            // this walk.
                            return new ExecutionFlowSolverResult(attemptId, steps, false);
                        }

                        // Only completions that actually popped the stack (directly or by deep
                        // unwind) reach this step.
                        steps.Add(new ExecutionFlowStep(process));
                        continue;

                    // A task run from the thread pool that is not yet pending is pushed, so its
                    // later completion has something to match; the frame itself is not recorded.
                    case FrameAction.ExecuteTaskFromThreadPool:
                        if (!stack.Contains(process.TaskInstanceId))
                        {
                            // encountering taskCompletionSource.Task - this does happen and happens earlier than usual
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (parallel-task) #{process.CallId} {process.TaskInstanceId}");
                            }
                            stack.Push(process.TaskInstanceId);
                        }
                        continue;

                    // Two paths: a .NET 10 inferred callback carrying only an execution-context id
                    // is followed by context, while all other callbacks are filtered by task id
                    // and then have their pending continuations pushed before an async-callback
                    // connection is searched.
                    case FrameAction.AsyncCallbackScheduled:
                        // NetCore 3 <> 5 assumes that all await/continuations end up on the threadpool
                        // in .NET 10+, callbacks may switch execution via ExecutionContext without needing preceding push events
                        if (process.InferredAsyncCallback && process.TaskInstanceId == 0 && process.ContinuationTaskId == 0 && process.ExecutionContextId != 0)
                        {
                            connectionType = ConnectionType.ExecutionContextCallback;
                        }
                        else
                        {
                            // Ignored tasks end here; a visited task is skipped because its
                            // callback was already followed elsewhere, and a callback with neither
                            // task id is not followed.
                            if (ignoredTaskIds.Contains(process.TaskInstanceId))
                            {
                                continue;
                            }
                            else if (visitedTaskIds.Contains(process.TaskInstanceId))
                            {
                                if (explainer == null)
                                {
                                    continue;
                                }
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (push) #{process.CallId} {process.TaskInstanceId}");
                                continue;
                            }
                            else if (process.TaskInstanceId == 0 && process.ContinuationTaskId == 0)
                            {
                                // spawn full async continuation - no task information known when it spawned, so must move the attention off to a new continuation
                                if (explainer == null)
                                {
                                    continue;
                                }
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} IGNORE (push) #{process.CallId} {process.TaskInstanceId}");
                                continue;
                            }
                            else
                            {
                                // The fragment's recorded continuation chain for this scheduling
                                // frame, if any, drives which ids are pushed and where the walk
                                // resumes after the connection returns.
                                current.AsyncContinuations.TryGetValue(process, out var continuation);
                                if (continuation != null)
                                {
                                    // pass back down this path for processing for edge cases
                                    int idx = continuation.Count - 1;
                                    // Scans back from the end of the chain for the last entry
                                    // whose continuation id is not already pending; idx is -1 when
                                    // all of them are pending, and then neither the skip target
                                    // nor the pushes below are applied.
                                    while (idx >= 0 && stack.Contains(continuation[idx].ContinuationTaskId))
                                    {
                                        idx--;
                                    }
                                    if (idx >= 0)
                                    {
                                        // This entry decides both the resume point and which
                                        // multi-await and ContinueWith frames are consulted.
                                        var lastValidFrame = continuation[idx];

                                        // handle the situation where a task blocks on a boiler-plate await/empty ContinueWith
                                        //  but it's parent is a nontrivial generated code structure with extra work like a
                                        //  try/catch, where we don't want to 'zoom in' on the TaskCompletionSourceWithCancellation
                                        //  inner ContinueWith 
                                        ParsedFrame overrideLastFrame = null;
                                        // Looks forward for the first timer delay, later callback
                                        // scheduling or thread exit; the first one found limits
                                        // how far the resume point may jump.
                                        for (var trail = processIdx + 1; trail < executionPath.Count; trail++)
                                        {
                                            var trailProc = executionPath[trail];
                                            if (trailProc.Action == FrameAction.TimerDelay)
                                            {
                                                overrideLastFrame = trailProc;
                                                break;
                                            }

                                            if (trailProc.Action == FrameAction.AsyncCallbackScheduled)
                                            {
                                                overrideLastFrame = trailProc;
                                                break;
                                            }

                                            if (trailProc.Action == FrameAction.ThreadExit)
                                            {
                                                overrideLastFrame = trailProc;
                                                break;
                                            }
                                        }

                                        // With a limiting frame, the resume point is the latest
                                        // chain entry at or before both the frame just ahead of
                                        // the limit and lastValidFrame. Example: limit at position
                                        // 20 and lastValidFrame at 25 give a bound of 19, so the
                                        // nearest chain entry at or below 19 is chosen; if none
                                        // qualifies, no skip is applied.
                                        if (overrideLastFrame != null)
                                        {
                                            // the execution path beyond us yields some other behavior
                                            var overrideIdx = Math.Min(executionPath.IndexOf(overrideLastFrame) - 1, executionPath.IndexOf(lastValidFrame));

                                            // search for the nearest prior callback
                                            for (int seekIdx = idx; seekIdx >= 0; seekIdx--)
                                            {
                                                // Walks the chain from idx down, so the first entry
                                                // found within the bound is the one closest to it.
                                                if (executionPath.IndexOf(continuation[seekIdx]) <= overrideIdx)
                                                {
                                                    alternateSkipTo = executionPath.IndexOf(continuation[seekIdx]);
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // fast forward the resumption execution path to the next step
                                            alternateSkipTo = executionPath.IndexOf(lastValidFrame);
                                        }

                                        // setup a multi-awaiter
                                        var multiTask = FindSingleTaskFrame(current.MultiAwaits, lastValidFrame.ContinuationTaskId);
                                        // A multi-await frame for the chosen entry's continuation
                                        // pushes, in order, the multi-awaiter's inner
                                        // continuations, the multi-awaiter's continuation, and the
                                        // multi-await continuation, so the outer continuation
                                        // finishes on top.
                                        if (multiTask != null)
                                        {
                                            // push information based on multi-awaiter call pattern
                                            if (multiTask.ContinuationTaskId != 0 && !stack.Contains(multiTask.ContinuationTaskId))
                                            {
                                                // the ContinueWith might only be a generated code boilerplate
                                                //  assertion that the results of the task are an expected
                                                //  not null result and the callback lambda is empty
                                                var multiAwaiter = multiTask.Parent == null ? null : FindSingleMultiAwaiter(multiTask.Parent, multiTask.ContinuationTaskId);

                                                // this means that we're dealing with a
                                                // multi-await where we're not the first
                                                // task - since only one is occurring at a time
                                                // we can remove multi-await accounting from
                                                // this context safely
                                                if (visitedTaskIds.Contains(multiTask.ContinuationTaskId))
                                                {
                                                    if (explainer != null)
                                                    {
                                                        ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} SKIP (multi) #{multiTask.CallId} {multiTask.ContinuationTaskId}");
                                                    }
                                                }
                                                else
                                                {
                                                    // Inner continuation ids are pushed from last to
                                                    // first, so the first entry of that chain ends up
                                                    // highest among them.
                                                    if (multiAwaiter != null && multiAwaiter.ContinuationTaskId != 0)
                                                    {
                                                        current.AsyncContinuations.TryGetValue(multiAwaiter, out var innerContinuation);
                                                        if (innerContinuation != null)
                                                        {
                                                            for (int idx1 = innerContinuation.Count - 1; idx1 >= 0; idx1--)
                                                            {
                                                                if (explainer != null)
                                                                {
                                                                    ExplainExecutionStep(explainer, attemptId, $"{innerContinuation[idx1].Timestamp}> {current.Key} PUSH (multi-ex) #{innerContinuation[idx1].CallId} {innerContinuation[idx1].ContinuationTaskId}");
                                                                }
                                                                stack.Push(innerContinuation[idx1].ContinuationTaskId);
                                                                Prepend(ref addedContinuation, innerContinuation[idx1].ContinuationTaskId);
                                                            }
                                                        }

                                                        if (explainer != null)
                                                        {
                                                            ExplainExecutionStep(explainer, attemptId, $"{multiAwaiter.Timestamp}> {current.Key} PUSH (multi-ex) #{multiAwaiter.CallId} {multiAwaiter.ContinuationTaskId}");
                                                        }
                                                        // Pushed after its inner chain so it sits above
                                                        // them.
                                                        stack.Push(multiAwaiter.ContinuationTaskId);
                                                        Prepend(ref addedContinuation, multiAwaiter.ContinuationTaskId);
                                                    }

                                                    if (explainer != null)
                                                    {
                                                        ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} PUSH (multi-ex) #{multiTask.CallId} {multiTask.ContinuationTaskId}");
                                                    }
                                                    stack.Push(multiTask.ContinuationTaskId);
                                                    Prepend(ref addedContinuation, multiTask.ContinuationTaskId);
                                                }

                                                // Set whenever this multi-await path ran, even if no
                                                // multi-awaiter frame was found; a non-null value
                                                // stops an unsolved child from failing this walk and
                                                // keeps the multi-awaiter's ids out of later
                                                // unwinding.
                                                entryForAlternateSourceTimeline = multiAwaiter;
                                            }
                                        }

                                        // A ContinueWith registered for the same continuation
                                        // contributes its own inner continuation ids, pushed in
                                        // reverse like the multi-await chain; more than one
                                        // matching ContinueWith frame throws.
                                        var continueWithTask = FindSingleTaskFrame(current.ContinueWiths, lastValidFrame.ContinuationTaskId);
                                        if (continueWithTask != null)
                                        {
                                            if (continueWithTask.ContinuationTaskId != 0)
                                            {
                                                current.AsyncContinuations.TryGetValue(continueWithTask, out var innerContinuation);

                                                if (innerContinuation != null && innerContinuation.Count > 0)
                                                {
                                                    for (var contIdx = innerContinuation.Count - 1; contIdx >= 0; contIdx--)
                                                    {
                                                        if (explainer != null)
                                                        {
                                                            ExplainExecutionStep(explainer, attemptId, $"{innerContinuation[contIdx].Timestamp}> {current.Key} PUSH (cwith-ex) #{innerContinuation[contIdx].CallId} {innerContinuation[contIdx].ContinuationTaskId}");
                                                        }
                                                        stack.Push(innerContinuation[contIdx].ContinuationTaskId);
                                                        Prepend(ref addedContinuation, innerContinuation[contIdx].ContinuationTaskId);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // add the tasks in - second chance in case of other last frames
                                    for (var continuationIdx = idx; continuationIdx >= 0; continuationIdx--)
                                    {
                                        // Second pass over the chain from idx down to 0: any
                                        // non-zero continuation id not yet on the stack is pushed,
                                        // so entries skipped by the earlier scan are still
                                        // covered.
                                        var innerContinuation = continuation[continuationIdx];
                                        if (stack.Count == 0 || !stack.Contains(innerContinuation.ContinuationTaskId))
                                        {
                                            if (innerContinuation.ContinuationTaskId != 0)
                                            {
                                                // yep set it back on - this is the second go round
                                                if (explainer != null)
                                                {
                                                    ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH #{innerContinuation.CallId} {innerContinuation.ContinuationTaskId}");
                                                }
                                                stack.Push(innerContinuation.ContinuationTaskId);
                                                Prepend(ref addedContinuation, innerContinuation.ContinuationTaskId);
                                            }
                                        }
                                    }

                                    // While frames still follow, the callback's own task is pushed
                                    // so its later completion in this path can pop it.
                                    if (executionPath.Count > processIdx + 1 && !stack.Contains(process.TaskInstanceId))
                                    {
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH #{process.CallId} {process.TaskInstanceId}");
                                        }
                                        stack.Push(process.TaskInstanceId);
                                        Prepend(ref addedContinuation, process.TaskInstanceId);
                                    }

                                    // leading source execution (stateMachine.TaskInstanceId) is a task-wrapper, generally speaking we still want to account for it's potential parallel-bits (proxy if you like)
                                    // but these races are none-determinant about necessary behavior, so treating it as a push only is correct - e.g. so as to force preserving a 'hard' stop with an Exception
                                    if (executionPath.Count - 1 == processIdx && !stack.Contains(process.TaskInstanceId))
                                    {
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (end-frame) #{process.CallId} {process.TaskInstanceId}");
                                        }
                                        // Only one of this push and the one above can run for a
                                        // given frame, because one needs frames after this
                                        // position and the other needs this to be the last frame.
                                        stack.Push(process.TaskInstanceId);
                                        Prepend(ref addedContinuation, process.TaskInstanceId);
                                    }
                                }
                            }
                            // Set on every path that passed the ignore, visited and zero-id
                            // filters, including when no continuation chain was recorded.
                            connectionType = ConnectionType.AsyncCallback;
                        }
                        break;

                    // Filters by task id and then by the awaited continuation; a continuation that
                    // is not yet pending pushes the multi-awaiter chain, its ContinueWith, the
                    // continuation itself and this task's ContinueWith, before a timer or
                    // multi-await connection is searched.
                    case FrameAction.MultiAwaitCallbackScheduled:
                        if (ignoredTaskIds.Contains(process.TaskInstanceId) || visitedTaskIds.Contains(process.TaskInstanceId))
                        {
                            continue;
                        }

                        // If the continuation is already pending the pushes are skipped and only
                        // the connection search below runs; if it was already visited the frame is
                        // dropped entirely.
                        if (!stack.Contains(process.ContinuationTaskId))
                        {
                            if (visitedTaskIds.Contains(process.ContinuationTaskId))
                            {
                                if (explainer == null)
                                {
                                    continue;
                                }
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (multi) #{process.CallId} {process.ContinuationTaskId}");
                                continue;
                            }

                            ParsedFrame multiTask;

                            // Search forwards to find the outer multi-awaiter
                            var multiAwaiter = process.Parent == null ? null : FindSingleMultiAwaiter(process.Parent, process.ContinuationTaskId);
                            // The multi-awaiter is looked up in the parent's execution path by the
                            // continuation id; more than one match throws.
                            if (multiAwaiter != null)
                            {
                                // Its chain ids are pushed from last to first, skipping any
                                // already on the stack.
                                current.AsyncContinuations.TryGetValue(multiAwaiter, out var multiAwaiterContinuation);
                                if (multiAwaiterContinuation != null)
                                {
                                    for (var multiIdx = multiAwaiterContinuation.Count - 1; multiIdx >= 0; multiIdx--)
                                    {
                                        var multiAwaiterFrame = multiAwaiterContinuation[multiIdx];
                                        if (!stack.Contains(multiAwaiterFrame.ContinuationTaskId))
                                        {
                                            if (explainer != null)
                                            {
                                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (multi) #{multiAwaiterFrame.CallId} {multiAwaiterFrame.ContinuationTaskId}");
                                            }
                                            stack.Push(multiAwaiterFrame.ContinuationTaskId);
                                            Prepend(ref addedContinuation, multiAwaiterFrame.ContinuationTaskId);
                                        }
                                    }
                                }

                                // locate a closer single-point-of-contact frame
                                multiTask = FindSingleTaskFrame(current.ContinueWiths, multiAwaiter.ContinuationTaskId);
                                // A ContinueWith for the multi-awaiter's continuation gives a
                                // closer completion point, so its continuation is pushed above the
                                // chain.
                                if (multiTask != null && multiTask.ContinuationTaskId != 0)
                                {
                                    // synthetic push
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} PUSH (cwith-multi-ex) #{multiTask.CallId} {multiTask.ContinuationTaskId}");
                                    }
                                    stack.Push(multiTask.ContinuationTaskId);
                                    Prepend(ref addedContinuation, multiTask.ContinuationTaskId);
                                }

                                // Pushed after the ContinueWith so the multi-awaiter's
                                // continuation is on top at this point.
                                if (multiAwaiter.ContinuationTaskId != 0)
                                {
                                    // it's also incumbent that we add the distal multi-await to account for continueWith callbacks that might now execute in parallel
                                    // and must be accounted for with that parallel execution
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{multiAwaiter.Timestamp}> {current.Key} PUSH (multi) #{multiAwaiter.CallId} {multiAwaiter.ContinuationTaskId}");
                                    }
                                    stack.Push(multiAwaiter.ContinuationTaskId);
                                    Prepend(ref addedContinuation, multiAwaiter.ContinuationTaskId);
                                }
                            }

                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (multi) #{process.CallId} {process.ContinuationTaskId}");
                            }
                            // The awaited continuation is pushed unconditionally here, even if the
                            // multi-awaiter search found nothing.
                            stack.Push(process.ContinuationTaskId);
                            Prepend(ref addedContinuation, process.ContinuationTaskId);

                            // locate a closer single-point-of-contact frame
                            multiTask = FindSingleTaskFrame(current.ContinueWiths, process.TaskInstanceId);
                            // If a ContinueWith exists for this frame's task, its continuation is
                            // pushed last and becomes the top of the stack.
                            if (multiTask != null)
                            {
                                // synthetic push
                                if (explainer != null)
                                {
                                    ExplainExecutionStep(explainer, attemptId, $"{multiTask.Timestamp}> {current.Key} PUSH (cwith-multi) #{multiTask.CallId} {multiTask.ContinuationTaskId}");
                                }
                                stack.Push(multiTask.ContinuationTaskId);
                                Prepend(ref addedContinuation, multiTask.ContinuationTaskId);
                            }
                        }

                        // conduct a special (async callback -> timer)
                        if (ExecutionPathContainsAction(process.Parent, FrameAction.TimerDelay))
                        {
                            // A timer delay anywhere in the parent's path means the callback is
                            // followed as a timer completion.
                            connectionType = ConnectionType.Timer;
                        }
                        else
                        {
                            // Otherwise a multi-awaiter must exist in the parent's path. The walk
                            // jumps to its position and searches connections with the
                            // multi-awaiter as the source frame, so it resumes after that frame.
                            var multiAwaiter = process.Parent == null ? null : FindSingleMultiAwaiter(process.Parent, process.ContinuationTaskId);
                            if (multiAwaiter == null)
                            {
                                throw new InvalidOperationException("Expected a MultiAwaiter frame to be in scope but none was found");
                            }
                            processIdx = executionPath.IndexOf(multiAwaiter);
                            process = multiAwaiter;
                            connectionType = ConnectionType.MultiAwaitAsyncCallback;
                        }

                        break;

                    // Never starts a connection and adds no step; it only pushes the pending ids
                    // for the ContinueWith chain so later completions can match them.
                    case FrameAction.AsyncContinuationContinueWith:
                        if (ignoredTaskIds.Contains(process.TaskInstanceId))
                        {
                            continue;
                        }

                        // A visited task is reported once and otherwise left alone; no ids are
                        // pushed for it.
                        if (visitedTaskIds.Contains(process.TaskInstanceId))
                        {
                            if (explainer == null)
                            {
                                continue;
                            }

                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (push cwith) #{process.CallId} {process.TaskInstanceId}");
                        }
                        else
                        {
                            // The chain recorded for this frame is read before the walk up the
                            // parents changes currentFrameA.
                            current.AsyncContinuations.TryGetValue(process, out var fwcontinuation);

                            // Walks up through the frame's ancestors following ContinueWith links;
                            // currentFrameA becomes null when no link follows, which ends the
                            // loop.
                            var currentFrameA = process;

                            // walk back up tracing back to PushContinuation pairs
                            //  this tells us that this is a complete continuation-with
                            while (currentFrameA != null && currentFrameA.Parent != null)
                            {
                                // A link exists when the frame's next sibling is a
                                // PushContinuation for the frame's continuation id.
                                var siblingsA = currentFrameA.Parent.Children;
                                var idxA = siblingsA.IndexOf(currentFrameA);
                                if (siblingsA.Count > idxA + 1 && siblingsA[idxA + 1].Action == FrameAction.PushContinuation && siblingsA[idxA + 1].TaskInstanceId == currentFrameA.ContinuationTaskId)
                                {
                                    var continuationFrame = siblingsA[idxA + 1];
                                    // Moves to the ContinueWith frame for the pushed continuation;
                                    // if there is none, the chain ends here after its pending ids
                                    // are pushed.
                                    currentFrameA = FindSingleTaskFrame(current.ContinueWiths, continuationFrame.ContinuationTaskId);
                                    if (currentFrameA == null)
                                    {
                                        // A recorded continuation chain for the pushed
                                        // continuation has its continuation ids pushed from last
                                        // to first, skipping ids already pending; more than one
                                        // matching chain throws.
                                        if (TryFindSingleAsyncContinuation(current.AsyncContinuations, continuationFrame.ContinuationTaskId, out var fwcontinuationNested))
                                        {
                                            // add the tasks in backwards - this is a fair second chance effort
                                            for (var continuationIdx = fwcontinuationNested.Count - 1; continuationIdx >= 0; continuationIdx--)
                                            {
                                                var innerContinuation = fwcontinuationNested[continuationIdx];
                                                if (stack.Count == 0 || !stack.Contains(innerContinuation.ContinuationTaskId))
                                                {
                                                    // yep set it back on - this is the second go round
                                                    if (explainer != null)
                                                    {
                                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (cwith-fw-ac) #{innerContinuation.CallId} {innerContinuation.ContinuationTaskId}");
                                                    }
                                                    stack.Push(innerContinuation.ContinuationTaskId);
                                                    Prepend(ref addedContinuation, innerContinuation.ContinuationTaskId);
                                                }
                                            }
                                        }

                                        // The push frame's continuation and then its task are
                                        // pushed, leaving the task on top, but only when the
                                        // continuation is not already pending.
                                        if (!stack.Contains(continuationFrame.ContinuationTaskId))
                                        {
                                            if (explainer != null)
                                            {
                                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (cwith-fw-fpn) #{continuationFrame.CallId} {continuationFrame.ContinuationTaskId}");
                                            }
                                            stack.Push(continuationFrame.ContinuationTaskId);
                                            Prepend(ref addedContinuation, continuationFrame.ContinuationTaskId);

                                            if (explainer != null)
                                            {
                                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (cwith-fw-fpn) #{continuationFrame.CallId} {continuationFrame.TaskInstanceId}");
                                            }
                                            stack.Push(continuationFrame.TaskInstanceId);
                                            Prepend(ref addedContinuation, continuationFrame.TaskInstanceId);
                                        }
                                    }
                                }
                                else
                                {
                                    // a particular situation, this can be the final frame in the chain - we need to detect
                                    // when we're the 'final link' before moving off onto another task top frame
                                    idxA = executionPath.IndexOf(process);
                                    // At the end of the chain, a task-wrapper, push,
                                    // callback-with-no-continuation sequence in the three frames
                                    // after this one marks this ContinueWith as the last link
                                    // before another task takes over, so its task is pushed. idxA
                                    // here is this frame's own path position.
                                    if (executionPath.Count > idxA + 3)
                                    {
                                        var potentialBlockRun = executionPath[idxA + 1];
                                        var potentialPush = executionPath[idxA + 2];
                                        var nextscheduledCallback = executionPath[idxA + 3];
                                        if (nextscheduledCallback.Action == FrameAction.AsyncCallbackScheduled && nextscheduledCallback.ContinuationTaskId == 0
                                            && potentialBlockRun.Action == FrameAction.TaskWrapper && potentialBlockRun.ContinuationTaskId == process.ContinuationTaskId
                                            && potentialPush.Action == FrameAction.PushContinuation && potentialPush.TaskInstanceId == process.TaskInstanceId)
                                        {
                                            if (explainer != null)
                                            {
                                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (cwith-push) #{process.CallId} {process.TaskInstanceId}");
                                            }
                                            stack.Push(process.TaskInstanceId);
                                            Prepend(ref addedContinuation, process.TaskInstanceId);
                                        }
                                    }
                                    // Ends the ancestor walk, whichever way this branch went.
                                    currentFrameA = null;
                                }
                            }

                            // Unlike the other second-pass loops, this one pushes each chain
                            // entry's task id rather than its continuation id, again from last to
                            // first and skipping ids already pending.
                            if (fwcontinuation != null)
                            {
                                // add the tasks in backwards - this is a fair second chance effort
                                for (var continuationIdx = fwcontinuation.Count - 1; continuationIdx >= 0; continuationIdx--)
                                {
                                    var innerContinuation = fwcontinuation[continuationIdx];
                                    if (stack.Count == 0 || !stack.Contains(innerContinuation.TaskInstanceId))
                                    {
                                        // yep set it back on - this is the second go round
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (cwith) #{innerContinuation.CallId} {innerContinuation.TaskInstanceId}");
                                        }
                                        stack.Push(innerContinuation.TaskInstanceId);
                                        Prepend(ref addedContinuation, innerContinuation.TaskInstanceId);
                                    }
                                }
                            }
                        }
                        continue;

                    // A zero or ignored task is not followed; a visited one was already followed,
                    // so only the explainer hears of it.
                    case FrameAction.EnqueueTaskToThreadPool:
                        if (process.TaskInstanceId == 0 || ignoredTaskIds.Contains(process.TaskInstanceId))
                        {
                            continue;
                        }
                        else if (visitedTaskIds.Contains(process.TaskInstanceId))
                        {
                            if (explainer == null)
                            {
                                continue;
                            }

                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP (thread-pool-task) #{process.CallId} {process.TaskInstanceId}");
                            continue;
                        }
                        else
                        {
                            // The rest of this case sets up the thread-pool connection: it pushes
                            // the chain of a nearby async callback and the enqueued continuation,
                            // and records the enqueue as a step.
                            connectionType = ConnectionType.ThreadPoolTask;

                            // we need to clean out the async continuation chain if visited or happening in-sync
                            if (current.RuntimeVersion?.Major >= 10)
                            {
                                // On .NET 10 and later the nearby callback must share the enqueued
                                // task id and lie within the next four non-code frames.
                                var nearbyAsyncCallback = FindNearbyAsyncCallback(executionPath, processIdx, process);

                                if (nearbyAsyncCallback != null)
                                {
                                    // Without a recorded chain for the callback, only the enqueued
                                    // continuation is pushed below, and no skip is set.
                                    current.AsyncContinuations.TryGetValue(nearbyAsyncCallback, out var continuation);

                                    if (continuation != null)
                                    {
                                        // fast forward the resumption execution path to the next step
                                        alternateSkipTo = executionPath.IndexOf(continuation[^1]);

                                        // add the tasks in - second chance in case of other last frames
                                        for (var continuationIdx = continuation.Count - 1; continuationIdx >= 0; continuationIdx--)
                                        {
                                            var innerContinuation = continuation[continuationIdx];
                                            if (stack.Count == 0 || !stack.Contains(innerContinuation.ContinuationTaskId))
                                            {
                                                if (innerContinuation.ContinuationTaskId != 0)
                                                {
                                                    // yep set it back on - this is the second go round
                                                    if (explainer != null)
                                                    {
                                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH #{innerContinuation.CallId} {innerContinuation.ContinuationTaskId}");
                                                    }
                                                    stack.Push(innerContinuation.ContinuationTaskId);
                                                    Prepend(ref addedContinuation, innerContinuation.ContinuationTaskId);
                                                }
                                            }
                                        }
                                    }

                                    // Pushed only when a nearby callback was found; with no
                                    // callback nearby nothing is pushed for this enqueue.
                                    if (process.ContinuationTaskId != 0)
                                    {
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH #{process.CallId} {process.ContinuationTaskId}");
                                        }
                                        // Pushed last, so the enqueued continuation is the next
                                        // pending id.
                                        stack.Push(process.ContinuationTaskId);
                                        Prepend(ref addedContinuation, process.ContinuationTaskId);
                                    }
                                }
                            }
                            else
                            {
                                // Before .NET 10 the nearby callback is found by fixed frame
                                // positions instead of task id; the pushes and skip that follow
                                // match the .NET 10 branch.
                                var nearbyAsyncCallback = FindLegacyNearbyAsyncCallback(executionPath, processIdx);

                                // we need to clean out the async continuation chain if visited or happening in-sync
                                if (nearbyAsyncCallback != null)
                                {
                                    current.AsyncContinuations.TryGetValue(nearbyAsyncCallback, out var continuation);

                                    if (continuation != null)
                                    {
                                        // fast forward the resumption execution path to the next step
                                        alternateSkipTo = executionPath.IndexOf(continuation[continuation.Count - 1]);

                                        // add the tasks in - second chance in case of other last frames
                                        for (var continuationIdx = continuation.Count - 1; continuationIdx >= 0; continuationIdx--)
                                        {
                                            var innerContinuation = continuation[continuationIdx];
                                            if (stack.Count == 0 || !stack.Contains(innerContinuation.ContinuationTaskId))
                                            {
                                                if (innerContinuation.ContinuationTaskId != 0)
                                                {
                                                    // yep set it back on - this is the second go round
                                                    if (explainer != null)
                                                    {
                                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH #{innerContinuation.CallId} {innerContinuation.ContinuationTaskId}");
                                                    }
                                                    stack.Push(innerContinuation.ContinuationTaskId);
                                                    Prepend(ref addedContinuation, innerContinuation.ContinuationTaskId);
                                                }
                                            }
                                        }
                                    }

                                    if (process.ContinuationTaskId != 0)
                                    {
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH #{process.CallId} {process.ContinuationTaskId}");
                                        }
                                        stack.Push(process.ContinuationTaskId);
                                        Prepend(ref addedContinuation, process.ContinuationTaskId);
                                    }
                                }
                            }

                            // account for the triplet method defined in 
                            // https://github.com/MicrosoftDocs/visualstudio-docs/blob/main/docs/debugger/debug-async-method-calls.md
                            // 
                            // M:System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1<!0|System.__Canon>::AwaitUnsafeOnCompleted<!!0,System.__Canon>(!!0|System.__Canon ByRef, System.__Canon ByRef) 
                            //   at System.Runtime.CompilerServices.TaskAwaiter.HandleNonSuccessAndDebuggerNotification(System.Threading.Tasks.Task)
                            // S_P_CoreLib!System.Threading.Tasks.TaskCompletionSourceWithCancellation`1[[System.__Canon, S_P_CoreLib]].WaitWithCancellationAsync(Int32, System.Threading.CancellationToken)
                            //
                            // All in async methods

                            if (current.RuntimeVersion?.Major >= 6 && processIdx < executionPath.Count - 5 && executionPath[processIdx + 1].Action == FrameAction.StateMachineEntry && executionPath[processIdx + 1].MethodInfo.FullName.StartsWith("System.Threading.Tasks.TaskCompletionSourceWithCancellation`1::WaitWithCancellationAsync") && executionPath[processIdx + 4].Action == FrameAction.AsyncCallbackScheduled)
                            {
                                // On .NET 6 and later, when the enqueue is followed by a
                                // WaitWithCancellationAsync state machine and a callback four
                                // frames ahead, the enqueued continuation and that callback's task
                                // are marked visited so their frames are skipped later. The bound
                                // on processIdx keeps the index four frames ahead inside the path.
                                if (process.ContinuationTaskId > 0)
                                {
                                    visitedTaskIds.Add(process.ContinuationTaskId);
                                }
                                visitedTaskIds.Add(executionPath[processIdx + 4].TaskInstanceId);
                            }

                            // The enqueue is recorded whichever runtime branch ran; visited or
                            // ignored enqueues above are not recorded.
                            steps.Add(new ExecutionFlowStep(process));
                        }

                        break;

                    case FrameAction.ExecuteStageFromThreadPool:
                        // A state-machine stage run from the thread pool is recorded and matched
                        // to a fragment that runs a stage of the same task.
                        connectionType = ConnectionType.ThreadPoolStage;
                        steps.Add(new ExecutionFlowStep(process));
                        break;

                    case FrameAction.IOCallbackScheduled:
                        // The IO connection is searched even when the parent is null; in that case
                        // no ids are pushed.
                        connectionType = ConnectionType.IOCallback;
                        if (process.Parent != null)
                        {
                            // Speed: avoid LINQ allocations
                            var focusChildren = new List<ParsedFrame>(process.Parent!.ChildCount);
                            // Siblings other than plain code execution, in order; this frame is
                            // one of them, so the list is never empty and processChildIdx is a
                            // valid index.
                            for (var c = 0; c < process.Parent.ChildCount; c++)
                            {
                                var child = process.Parent.Children[c];
                                if (child.Action != FrameAction.CodeExecution)
                                {
                                    focusChildren.Add(child);
                                }
                            }
                            var processChildIdx = focusChildren.IndexOf(process);
                            var lastChild = focusChildren[focusChildren.Count - 1];

                            // match clean AsyncCallback pattern
                            if (lastChild.Action == FrameAction.AsyncCallbackScheduled && lastChild.TaskInstanceId == lastChild.ContinuationTaskId)
                            {
                                // Applies when the last sibling schedules a callback whose task
                                // and continuation ids are equal, taken as a plain async callback
                                // after the IO.
                                var allContinuations = new List<ParsedFrame>();
                                var latestTaskInstanceId = 0L; // is the highest index while we're iterating getawaiter pushes, used to determine which continuation completes last
                                // Walks back from the sibling before the last one to the one after
                                // this frame, so a GetAwaiter is seen before the state-machine
                                // entry that precedes it.
                                for (var focusIdx = focusChildren.Count - 2; focusIdx > processChildIdx; focusIdx--)
                                {
                                    if (focusChildren[focusIdx].Action == FrameAction.GetAwaiter)
                                    {
                                        latestTaskInstanceId = focusChildren[focusIdx].TaskInstanceId;
                                        continue;
                                    }

                                    // A state-machine entry for the task most recently awaited is
                                    // checked for a multi-awaiter as its last path frame; that
                                    // multi-awaiter and every multi-await task feeding it are
                                    // collected.
                                    if (focusChildren[focusIdx].Action == FrameAction.StateMachineEntry && focusChildren[focusIdx].TaskInstanceId == latestTaskInstanceId)
                                    {
                                        var ambientMultiAwaiter = focusChildren[focusIdx];
                                        var entryProcess = ambientMultiAwaiter.GetExecutionPathFrame(ambientMultiAwaiter.ExecutionPathCount - 1);
                                        if (entryProcess.Action == FrameAction.GetMultiAwaiter)
                                        {
                                            var continueWithFrame = entryProcess;
                                            allContinuations.Add(continueWithFrame);
                                            // now search for the local callbacks the multi-await executed
                                            foreach (var multiTask in current.MultiAwaits)
                                            {
                                                if (multiTask.ContinuationTaskId == continueWithFrame.TaskInstanceId)
                                                {
                                                    // use the multi-awaiter multi-task checkpoint
                                                    // conduct a special check in this split case
                                                    // to determine if we're acting within thread
                                                    // or are behind on a task continuation (the likely
                                                    // behavior)
                                                    if (ContainsStateMachinePeer(focusChildren, multiTask.TaskInstanceId))
                                                    {
                                                        // When the multi-await task has its own
                                                        // state-machine entry among these siblings, later
                                                        // state-machine entries are matched against that
                                                        // task instead.
                                                        latestTaskInstanceId = multiTask.TaskInstanceId;
                                                    }

                                                    allContinuations.Add(multiTask);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Collected frames are pushed by task id in collection order, so
                                // the last multi-await task found ends on top.
                                foreach (var continuation in allContinuations)
                                {
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (io-chain-acb) #{continuation.CallId} {continuation.TaskInstanceId}");
                                    }
                                    stack.Push(continuation.TaskInstanceId);
                                    Prepend(ref addedContinuation, continuation.TaskInstanceId);
                                }
                            }

                            // match to the closest StateMachineEntry
                            if (lastChild.Action == FrameAction.StateMachineEntry)
                            {
                                // When the last sibling is a state-machine entry whose path ends
                                // in a multi-awaiter, the multi-awaiter's continuation is pushed,
                                // then the multi-awaiter's task and each multi-await task feeding
                                // it, by task id.
                                var tasks = new List<ParsedFrame>();
                                var entryProcess = lastChild.GetExecutionPathFrame(lastChild.ExecutionPathCount - 1);
                                if (entryProcess.Action == FrameAction.GetMultiAwaiter)
                                {
                                    var continueWithFrame = entryProcess;
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (io-chain-sm) #{continueWithFrame.CallId} {continueWithFrame.ContinuationTaskId}");
                                    }
                                    stack.Push(continueWithFrame.ContinuationTaskId);
                                    Prepend(ref addedContinuation, continueWithFrame.ContinuationTaskId);
                                    tasks.Add(continueWithFrame);

                                    // now search for the local callbacks the multi-await executed by looking
                                    // for the CompletesTask that corresponds to the GetAwaiter frame (automatically unrolled)
                                    for (var mti = 0; mti < current.MultiAwaits.Count; mti++)
                                    {
                                        var multiTask = current.MultiAwaits[mti];
                                        if (multiTask.ContinuationTaskId == continueWithFrame.TaskInstanceId)
                                        {
                                            tasks.Add(multiTask);
                                        }
                                    }
                                }

                                foreach (var continuation in tasks)
                                {
                                    if (explainer != null)
                                    {
                                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} PUSH (io-chain-sm) #{continuation.CallId} {continuation.TaskInstanceId}");
                                    }
                                    stack.Push(continuation.TaskInstanceId);
                                    Prepend(ref addedContinuation, continuation.TaskInstanceId);
                                }
                            }
                        }
                        steps.Add(new ExecutionFlowStep(process));
                        break;

                    default:
                        // Every frame action must be handled above; an unknown action stops the
                        // solve with an exception that Solve does not catch.
                        throw new NotImplementedException($"Action {process.Action} is not handled in switch");
                }

                // Returns null when no fragment matches and otherwise a non-empty list, with at
                // most one candidate per fragment, sorted by entry timestamp.
                var connections = IdentifyConnectionCandidate(connectionType, current, remaining, process);

                // With no candidate, MCP fails at once; any other type is first tested as a leaf,
                // meaning the handed-off work may end without appearing in another fragment.
                if (connections == null)
                {
                    if (connectionType == ConnectionType.McpChannel)
                    {
                        return new ExecutionFlowSolverResult(attemptId, steps, false);
                    }

                    // A frame with no continuation, or any frame in a fragment that holds the
                    // entry point, starts out as a leaf.
                    var isLeaf = process.ContinuationTaskId == 0 || current.ContainsEntrypoint;
                    var remainingFrames = 0;
                    var remainingExceptionImmediate = false;
                    // Counts significant frames after this one, ignoring code, push,
                    // execution-context and callback frames, stopping after two. Example: [code,
                    // Exception] gives one frame and remainingExceptionImmediate true, while
                    // [Exception, CompletesTask] gives two and false.
                    for (var z = processIdx + 1; z < executionPath.Count; z++)
                    {
                        var zProcess = executionPath[z];
                        if (zProcess.Action != FrameAction.CodeExecution && zProcess.Action != FrameAction.PushContinuation && zProcess.Action != FrameAction.ExecutionContextIdentified && zProcess.Action != FrameAction.AsyncCallbackScheduled)
                        {
                            remainingFrames++;
                            remainingExceptionImmediate = remainingFrames == 1 && zProcess.Action == FrameAction.Exception;
                            if (remainingFrames > 1)
                            {
                                remainingExceptionImmediate = false;
                                break;
                            }
                        }
                    }

                    // edge case for multi-awaiter on 3.1, if we're the end of the line, but there is something outstanding
                    //  we must not be a part of the primary thread continuation chain - so it's safe to complete via next
                    if (current.RuntimeVersion.Major >= 5 & remainingExceptionImmediate)
                    {
                        // On .NET 5 and later, a frame whose only remaining significant frame is
                        // an Exception counts as a leaf.
                        isLeaf = true;
                    }

                    // edge case for .NET 6+, if we're at the end of the known continuation chain
                    if (current.RuntimeVersion.Major >= 6 && remaining.Count == 0)
                    {
                        // On .NET 6 and later, with no fragments left to connect to, the frame
                        // counts as a leaf.
                        isLeaf = true;
                    }

                    // .NET 6+ task complete handling - task registrations will do it automatically
                    if (current.RuntimeVersion.Major >= 6 && process.ContinuationTaskId == 0)
                    {
                        // If the parent also holds exactly one state-machine entry for this task,
                        // the task was completed inline, so the frame is dropped without
                        // unwinding; this reads process.Parent's children directly.
                        var singlePeerFrame = FindSingleStateMachinePeer(process);
                        if (singlePeerFrame != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} INLINE-COMPLETE-TASK #{process.CallId} {process.TaskInstanceId}");
                            continue;
                        }
                    }

                    // Leaf handling undoes this frame's pushes and carries on with the next frame;
                    // any other case (not a leaf, after an exception, or an inferred callback)
                    // falls through and fails at the empty-candidate check.
                    if (!hasSeenExceptionfullStop && isLeaf && !process.InferredAsyncCallback)
                    {
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} {connectionType.ToString().ToUpperInvariant()} #{process.CallId} {process.TaskInstanceId} - no candidates identified");
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} UNWIND (null-connect) #{process.CallId}");
                        }

                        var shouldCompleteSilently = false;

                        // deal with a rougly normal entryframe at the top level - most likely explanation
                        // is a timer completion (where the ContinuationTaskId is switched on an eventual TimerCallback which is outside our front
                        if (current.ContainsEntrypoint && addedContinuation != null && addedContinuation.Count == 1 && addedContinuation[0] == process.TaskInstanceId)
                        {
                            // In a fragment that holds the entry point, a frame whose only push
                            // was its own task is unwound silently, and the walk moves on.
                            shouldCompleteSilently = true;
                        }

                        // A frame that set up a multi-awaiter timeline and pushed ids is also
                        // unwound silently.
                        if (addedContinuation != null && entryForAlternateSourceTimeline != null)
                        {
                            shouldCompleteSilently = true;
                        }

                        if (shouldCompleteSilently) 
                        {
                            // The multi-awaiter's own task and continuation ids are kept off the
                            // unwind list, so they stay pending on the stack.
                            if (entryForAlternateSourceTimeline != null && addedContinuation.Contains(entryForAlternateSourceTimeline.TaskInstanceId))
                            {
                                // always clears out the largest parent-initiated chain
                                addedContinuation.Remove(entryForAlternateSourceTimeline.TaskInstanceId);
                                if (entryForAlternateSourceTimeline.ContinuationTaskId != 0)
                                {
                                    addedContinuation.Remove(entryForAlternateSourceTimeline.ContinuationTaskId);
                                }
                            }

                            // Each remaining pushed id that is still on the stack is unwound by
                            // popping down through it. Example: pushed [9, 4] and stack top to
                            // bottom [9, 4, 2] pop 9, then 4, leaving [2].
                            foreach (var continuationChain in addedContinuation)
                            {
                                if (stack.Contains(continuationChain))
                                {
                                    long unwoundTo = 0;
                                    do
                                    {
                                        unwoundTo = stack.Pop();
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP (unwind) #{process.CallId} {unwoundTo}");
                                        }
                                    } while (unwoundTo != continuationChain);
                                }
                            }
                            continue;
                        }

                        // Otherwise only this frame's own task is removed, and only when it is on
                        // top.
                        if (stack.Count > 0 && stack.Peek() == process.TaskInstanceId)
                        {
                            stack.Pop();
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP (unwind) #{process.CallId} {process.TaskInstanceId}");
                            }
                        }

                        continue;
                    }
                }

                // No candidate and not unwound as a leaf: the hand-off cannot be followed, so this
                // walk fails.
                if (connections == null || connections.Count == 0)
                {
                    if (explainer != null)
                    {
                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} {connectionType.ToString().ToUpperInvariant()} #{process.CallId} {process.TaskInstanceId} - no candidates identified");
                    }
                    return new ExecutionFlowSolverResult(attemptId, steps, false);
                }

                if (connections.Count > 1 && explainer != null)
                {
                    ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} {connectionType.ToString().ToUpperInvariant()} #{process.CallId} {process.TaskInstanceId} - Located {connections.Count} candidates");
                }

                // Candidates are tried earliest first; one consumed by a deeper walk of an earlier
                // candidate is skipped.
                foreach (var connection in connections)
                {
                    if (!remaining.Contains(connection.Fragment))
                    {
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} SKIP-OUT (already visited) {connectionType} #{process.CallId} {process.TaskInstanceId}");
                        }
                        continue;
                    }

                    // special-case blocking schedule while
                    if (connectionType == ConnectionType.ExecutionContextCallback)
                    {
                        // Before following an execution-context switch, every pending id is popped
                        // and marked visited, since the stack no longer describes where execution
                        // resumes.
                        while (stack.Count > 0)
                        {
                            var poppedExecutionContextTask = stack.Pop();
                            visitedTaskIds.Add(poppedExecutionContextTask);
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP (execution-context-unwind) #{process.CallId} {poppedExecutionContextTask}");
                            }
                        }
                    }

                    if (explainer != null)
                    {
                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} OUT {connectionType.ToString().ToUpperInvariant()} #{process.CallId} {process.TaskInstanceId}");
                        ExplainExecutionStep(explainer, attemptId, $"{connection.EntryFrame.Timestamp}> {connection.Fragment.Key} IN {connectionType.ToString().ToUpperInvariant()} #{connection.EntryFrame.CallId} {connection.EntryFrame.Action} {connection.EntryFrame.TaskInstanceId}");
                    }

                    // special dangling-connect handling
                    if (connectionType == ConnectionType.AsyncCallback || connectionType == ConnectionType.MultiAwaitAsyncCallback)
                    {
                        // When an async callback connects straight into a completion of the task
                        // on top of the stack, that task is popped and marked visited before the
                        // child walk, so the child's completion frame finds it already handled.
                        if (connection.EntryFrame.Action == FrameAction.CompletesTask || connection.EntryFrame.Action == FrameAction.StateMachineExecutedToCompletion)
                        {
                            if (stack.Count > 0 && stack.Peek() == connection.EntryFrame.TaskInstanceId)
                            {
                                // LEGACY appears mandatory to capture
                                visitedTaskIds.Add(connection.EntryFrame.TaskInstanceId);
                                if (explainer != null)
                                {
                                    ExplainExecutionStep(explainer, attemptId, $"{connection.EntryFrame.Timestamp}> {current.Key} POP #{connection.EntryFrame.CallId} {connection.EntryFrame.TaskInstanceId}");
                                }
                                stack.Pop();
                            }
                        }    
                    }
                    // special dangling-connect handling
                    if (connection.EntryFrame.ContinuationTaskId != 0 && current.RuntimeVersion.Major > 6 && !stack.Contains(connection.EntryFrame.ContinuationTaskId))
                    {
                        // most likely a completes/else task wrapper
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{connection.EntryFrame.Timestamp}> {current.Key} PUSH (silent/entry) #{connection.EntryFrame.CallId} {connection.EntryFrame.ContinuationTaskId}");
                        }
                        // On runtimes above 6, a connection entry frame with a continuation not
                        // yet pending has that continuation pushed, so its completion in the child
                        // walk can match.
                        stack.Push(connection.EntryFrame.ContinuationTaskId);
                        Prepend(ref addedContinuation, connection.EntryFrame.ContinuationTaskId);
                    }
                    
                    // special .NET20 exact resume edge case for TCSWC.WWA         
                    if (entryFrame.Action == FrameAction.ExecuteTaskFromThreadPool && process.Parent != null && process.Parent.Action == FrameAction.AsyncContinuationContinueWith && executionPath.Count == processIdx + 4 && executionPath[processIdx + 2].Action == FrameAction.CompletesTask && executionPath[processIdx + 2].TaskInstanceId == entryFrame.TaskInstanceId && executionPath[processIdx + 3].Action == FrameAction.PushContinuation)
                    {
                        // When the walk began from a thread-pool task under a ContinueWith and
                        // exactly three frames follow, with the task's completion two ahead and a
                        // push after it, the push's continuation and task are queued and the walk
                        // resumes at the push. Setting the skip to processIdx + 2 makes the loop
                        // continue at processIdx + 3, so that completion is not processed here.
                        var asyncContinuationWithCompletesAndPush = executionPath[processIdx + 3];
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{asyncContinuationWithCompletesAndPush.Timestamp}> {current.Key} PUSH (silent/task-completion-awaiter) #{asyncContinuationWithCompletesAndPush.CallId} {asyncContinuationWithCompletesAndPush.ContinuationTaskId}");
                        }
                        stack.Push(asyncContinuationWithCompletesAndPush.ContinuationTaskId);
                        Prepend(ref addedContinuation, asyncContinuationWithCompletesAndPush.ContinuationTaskId);
                        if (explainer != null)
                        {
                            ExplainExecutionStep(explainer, attemptId, $"{asyncContinuationWithCompletesAndPush.Timestamp}> {current.Key} PUSH (silent/task-completion-awaiter) #{asyncContinuationWithCompletesAndPush.CallId} {asyncContinuationWithCompletesAndPush.TaskInstanceId}");
                        }
                        stack.Push(asyncContinuationWithCompletesAndPush.TaskInstanceId);
                        Prepend(ref addedContinuation, asyncContinuationWithCompletesAndPush.TaskInstanceId);

                        // handle the case where we're doubly skipping the completes of this instance because it's coming later
                        alternateSkipTo = processIdx + 2;
                    }

                    // After an execution-context switch, a callback entry frame with a task id is
                    // pushed so the child's completion of that task can match.
                    if (connectionType == ConnectionType.ExecutionContextCallback)
                    {
                        if (connection.EntryFrame.Action == FrameAction.CallbackExecution && connection.EntryFrame.TaskInstanceId != 0 && !stack.Contains(connection.EntryFrame.TaskInstanceId))
                        {
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{connection.EntryFrame.Timestamp}> {current.Key} PUSH (execution-context-entry) #{connection.EntryFrame.CallId} {connection.EntryFrame.TaskInstanceId}");
                            }
                            stack.Push(connection.EntryFrame.TaskInstanceId);
                            Prepend(ref addedContinuation, connection.EntryFrame.TaskInstanceId);
                        }
                    }

                    // The fragment is consumed before recursing, so the child and any deeper walk
                    // cannot connect back into it; it stays consumed even if the child fails.
                    remaining.Remove(connection.Fragment);
                    used.Add(connection.Fragment);

                    // The child's scoping task is the entry frame's task for execution-context
                    // switches, none for MCP, and this frame's task for every other connection.
                    var execContextTargetTaskId = connectionType switch
                    {
                        ConnectionType.ExecutionContextCallback => (long?)connection.EntryFrame.TaskInstanceId,
                        ConnectionType.McpChannel => null,
                        _ => process.TaskInstanceId
                    };

                    // Recurses with the same shared stack, sets and fragment lists, one level
                    // deeper.
                    var walk = WalkExecutionFragment(attemptId, connection.Fragment, connection.EntryFrame, remaining, used, stack, ignoredTaskIds, visitedTaskIds, explainer, execContextTargetTaskId, traversalDepth + 1);

                    if (walk == null)
                    {
                        throw new InvalidOperationException("Null return from WalkExecutionFragment");
                    }

                    // The child's steps are appended even if it failed, so the flow shows how far
                    // the child got.
                    steps.AddRange(walk.Flow);

                    // An unsolved child fails this walk unless a multi-awaiter timeline was set
                    // up, or the top of the stack is a state machine recorded in this fragment, in
                    // which case that id is popped and the walk continues.
                    if (!walk.Solved && entryForAlternateSourceTimeline == null)
                    {
                        // special case 1 - we've walked the 'complex continuation chain' and it is better to just examine
                        // the parents own completion stack than to bother with previous higher level checks...
                        if (stack.Count > 0 && ContainsStateMachine(current.StateMachines, stack.Peek()))
                        {
                            // The popped id is not marked visited; only the explainer records it.
                            var poppedStateMachineTask = stack.Pop();
                            if (explainer != null)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} CONTINUE-TO-EARLIER-BRANCH detected for {poppedStateMachineTask}");
                            }
                            // allow the correlation to match to the parents own aggregated stack without that pushed task - most likely a termination-postfix
                        }
                        else
                        {
                            return new ExecutionFlowSolverResult(attemptId, steps, false);
                        }
                    }

                    if (explainer != null)
                    {
                        ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} RETURNED TO #{process.CallId}");
                    }

                    // special path for solve-and-return out of connection candidate at a terminal point in a task
                    // outside the main walk logic above (lack of ExitPoint, nor Exceptions...).  Assume that the task
                    // generically exists over in this main parent write
                    visitedTaskIds.Add(process.TaskInstanceId);

                    // we unwind when the connections (nonnull) are not solved OR the connection ends on an Exception frame which applies 
                    // if it's leaf/null it must be immediately reverted
                    if (!walk.Solved || walk.Flow[^1].Frame.Action == FrameAction.Exception)
                    {
                        // An unsolved child, or one that ended on an Exception, has this frame's
                        // pushes unwound in the same way as the leaf case, again keeping the
                        // multi-awaiter's ids pending.
                        if (explainer != null)
                        {
                            if (walk.Flow[^1].Frame.Action == FrameAction.Exception)
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} UNWIND (exception) #{process.CallId}");
                            }
                            else
                            {
                                ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} UNWIND (partial-branch) #{process.CallId}");
                            }
                        }

                        if (addedContinuation != null)
                        {
                            if (entryForAlternateSourceTimeline != null && addedContinuation.Contains(entryForAlternateSourceTimeline.TaskInstanceId))
                            {
                                // always clears out the largest parent-initiated chain
                                addedContinuation.Remove(entryForAlternateSourceTimeline.TaskInstanceId);
                                if (entryForAlternateSourceTimeline.ContinuationTaskId != 0)
                                {
                                    addedContinuation.Remove(entryForAlternateSourceTimeline.ContinuationTaskId);
                                }
                            }

                            foreach (var continuationChain in addedContinuation)
                            {
                                if (stack.Contains(continuationChain))
                                {
                                    long unwoundTo = 0;
                                    do
                                    {
                                        unwoundTo = stack.Pop();
                                        if (explainer != null)
                                        {
                                            ExplainExecutionStep(explainer, attemptId, $"{process.Timestamp}> {current.Key} POP (unwind) #{process.CallId} {unwoundTo}");
                                        }
                                    } while (unwoundTo != continuationChain);
                                }
                            }
                        }
                    }

                    // A child that reached an exit point ends this walk too, as solved, without
                    // looking at later candidates or frames.
                    if (walk.Solved && walk.Flow.Count > 0 && walk.Flow[walk.Flow.Count - 1].Frame.Action == FrameAction.ExitPoint)
                    {
                        return new ExecutionFlowSolverResult(attemptId, steps, true);
                    }
                }

                // A skip target applies only after candidates were followed, because the leaf and
                // failure paths above leave the iteration before this point; the loop increment
                // then resumes one frame past the target.
                if (alternateSkipTo.HasValue)
                {
                    processIdx = alternateSkipTo.Value;
                    if (explainer != null)
                    {
                        ExplainExecutionStep(explainer, attemptId, $"{executionPath[processIdx].Timestamp}> {current.Key} RESUMING AFTER #{executionPath[processIdx].CallId}");
                    }
                }
            }

            // Reaching the end of the path counts as solved, even if ids remain on the stack;
            // Solve decides whether leftovers make the whole solve fail.
            return new ExecutionFlowSolverResult(attemptId, steps, true);
        }

        /// <summary>
        /// Scans the remaining fragments for the one that continues currentFrame's hand-off. Each
        /// fragment gives at most one candidate, namely its first matching frame. Returns null when
        /// nothing matches, otherwise a list ordered by entry-frame timestamp.
        /// </summary>
        private List<ConnectionCandidate> IdentifyConnectionCandidate(ConnectionType connectionType, CorrelationFragment current, List<CorrelationFragment> remaining, ParsedFrame currentFrame)
        {
            List<ConnectionCandidate> results = null;
            var currentTaskInstanceId = currentFrame.TaskInstanceId;
            var currentContinuationTaskId = currentFrame.ContinuationTaskId;

            foreach (var match in remaining)
            {
                // Fragments without a path cannot supply an entry frame.
                if (match.ExecutionPath == null || match.ExecutionPath.Length == 0)
                {
                    continue;
                }

                var matchTaskIds = match.TaskIds;

                var isExecutionContextCallback = connectionType == ConnectionType.ExecutionContextCallback;

                var isMcpConnection = connectionType == ConnectionType.McpChannel;

                // Quick filter: a fragment is tested only if it has IO completions, shares the
                // frame's task or continuation id, or (for MCP and execution-context connections)
                // shares the correlation or context id.
                if (match.IOCompletions.Count == 0
                    && !matchTaskIds.Contains(currentTaskInstanceId)
                    && !matchTaskIds.Contains(currentContinuationTaskId)
                    && !(isMcpConnection && match.McpCorrelationIds.Contains(currentFrame.McpCorrelationId))
                    && !(isExecutionContextCallback && match.ExecutionContextIds.Contains(currentFrame.ExecutionContextId)))
                {
                    continue;
                }

                var matchExecutionPath = match.ExecutionPath;

                // For IO connections only the fragment's second frame is tested. A mismatch falls
                // through to the generic scan, whose predicate switch has no IO case and so finds
                // nothing.
                if (connectionType == ConnectionType.IOCallback)
                {
                    // we're pretty sure the first execution path element is the IOCallback - so skip it
                    if (matchExecutionPath.Length == 1 || matchExecutionPath[1].Action != FrameAction.IOCallbackCompleted)
                    {
                        // A one-frame path, or a second frame that is not an IO completion, cannot
                        // continue an IO callback.
                        continue;
                    }

                    if (IOCallbackPredicate(currentFrame, matchExecutionPath[1]))
                    {
                        results ??= new List<ConnectionCandidate>(1);
                        results.Add(new ConnectionCandidate(match, matchExecutionPath[1]));
                        continue; // bail out
                    }
                }

                if (connectionType == ConnectionType.McpChannel)
                {
                    // Only fragments tied to exactly one MCP correlation id are considered.
                    if (match.McpCorrelationIds.Count != 1)
                    {
                        continue;
                    }

                    // MCP currently serializes one tool invocation per request, so the first tool-start
                    // frame for this request id is the child request we need to follow.
                    for (var i = 0; i < matchExecutionPath.Length; i++)
                    {
                        // The first tool-start frame with the same correlation id that is not
                        // earlier than the request is the match; the candidate then enters at the
                        // fragment's first frame, not at the tool-start frame.
                        if (matchExecutionPath[i].Action != FrameAction.McpToolStarted)
                        {
                            continue;
                        }

                        if (matchExecutionPath[i].McpCorrelationId != currentFrame.McpCorrelationId || matchExecutionPath[i].Timestamp < currentFrame.Timestamp)
                        {
                            continue;
                        }

                        results ??= new List<ConnectionCandidate>(1);
                        results.Add(new ConnectionCandidate(match, matchExecutionPath[0]));
                        break;
                    }

                    continue;
                }

                // edge case for .NET 10 - inferred async callbacks are not immediatly detectable, so on first instance they'll just be apparanet dangling
                var matchframes = currentFrame.InferredAsyncCallback && !isExecutionContextCallback && (currentTaskInstanceId != 0 || currentContinuationTaskId != 0)
                    ? matchExecutionPath.Length
                    : currentFrame.InferredAsyncCallback
                        ? 36
                        : HighestFrameNumberToAssessForAsyncConnections;

                // Window for the generic scan: the whole path for an inferred callback with a task
                // or continuation id, 36 frames for one without either, and 12 otherwise. Example:
                // first CallId 100 and a window of 12 means only the first 12 frames are scanned
                // and any with CallId above 112 are skipped.
                var highestAllowableCallId = matchExecutionPath[0].CallId + matchframes;

                for (var innerMatchIdx = 0; innerMatchIdx < Math.Min(matchExecutionPath.Length, matchframes); innerMatchIdx++)
                {
                    if (matchExecutionPath[innerMatchIdx].CallId > highestAllowableCallId)
                    {
                        continue;
                    }

                    // For execution-context switches a target earlier than the source frame cannot
                    // be its continuation.
                    if (isExecutionContextCallback && matchExecutionPath[innerMatchIdx].Timestamp < currentFrame.Timestamp)
                    {
                        continue;
                    }
                    
#pragma warning disable format
                    // Dispatches to the predicate for the connection type; the AsyncCallback
                    // predicate depends on the current fragment's runtime version, and MCP and
                    // Unknown never reach here.
                    var isMatch = connectionType switch {
                        ConnectionType.AsyncCallback => current.RuntimeVersion.Major >= 5 
                                                            ? AsyncCallbackPredicate_NetCore5(currentFrame, matchExecutionPath[innerMatchIdx], currentTaskInstanceId, currentContinuationTaskId)
                                                            : AsyncCallbackPredicate_NetCore3(currentFrame, matchExecutionPath[innerMatchIdx], currentTaskInstanceId, currentContinuationTaskId),
                        ConnectionType.MultiAwaitAsyncCallback => MultiAwaitCallbackPredicate(currentFrame, matchExecutionPath[innerMatchIdx], currentTaskInstanceId, currentContinuationTaskId),
                        ConnectionType.Timer => TimerPredicate(currentFrame, matchExecutionPath[innerMatchIdx], currentTaskInstanceId),
                        ConnectionType.ThreadPoolStage => ThreadPoolStagePredicate(currentFrame, matchExecutionPath[innerMatchIdx], currentTaskInstanceId),
                        ConnectionType.ThreadPoolTask => ThreadPoolTaskPredicate(currentFrame, matchExecutionPath[innerMatchIdx], currentTaskInstanceId),
                        ConnectionType.ExecutionContextCallback => ExecutionContextCallbackPredicate(currentFrame, matchExecutionPath[innerMatchIdx]),
                        ConnectionType.McpChannel => throw new InvalidOperationException("MCP connections must be resolved before the generic callback scan"),
                        ConnectionType.Unknown => throw new NotSupportedException("Unknown connection type"),
                        _ => false
                    };
#pragma warning restore format

                    // Only the earliest matching frame in each fragment becomes its entry point.
                    if (isMatch)
                    {
                        results ??= new List<ConnectionCandidate>(1);
                        results.Add(new ConnectionCandidate(match, matchExecutionPath[innerMatchIdx]));
                        break;
                    }
                }
            }

            if (results == null)
            {
                return null;
            }

            // Checks whether the candidates are already in ascending timestamp order; finding a
            // pair out of order clears the flag and triggers the sort below.
            var requiresSort = true;

            for (var i = 1; i < results.Count; i++)
            {
                if (results[i - 1].EntryFrame.Timestamp > results[i].EntryFrame.Timestamp)
                {
                    requiresSort = false;
                    break;
                }
            }

            if (!requiresSort)
            {
                // Insertion sort by entry timestamp; candidates with equal timestamps keep their
                // scan order, so ties follow the order of the remaining list.
                for (var i = 1; i < results.Count; i++)
                {
                    var key = results[i];
                    var j = i;
                    while (j > 0 && results[j - 1].EntryFrame.Timestamp > key.EntryFrame.Timestamp)
                    {
                        results[j] = results[j - 1];
                        j--;
                    }
                    results[j] = key;
                }
            }

            return results;
        }

        /// <summary>
        /// True when the fragment holds a tool-start frame with the same correlation id (ordinal
        /// comparison) at or after the request's timestamp, meaning the request was served inside
        /// this fragment.
        /// </summary>
        private static bool ContainsMatchingMcpToolStart(CorrelationFragment fragment, ParsedFrame requestStartedFrame)
        {
            for (var i = 0; i < fragment.ExecutionPath.Length; i++)
            {
                var frame = fragment.ExecutionPath[i];
                if (frame.Action == FrameAction.McpToolStarted
                    && string.Equals(frame.McpCorrelationId, requestStartedFrame.McpCorrelationId, StringComparison.Ordinal)
                    && frame.Timestamp >= requestStartedFrame.Timestamp)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pairs a candidate fragment with the frame in it where the child walk should start.
        /// </summary>
        private readonly struct ConnectionCandidate
        {
            public ConnectionCandidate(CorrelationFragment fragment, ParsedFrame entryFrame)
            {
                Fragment = fragment;
                EntryFrame = entryFrame;
            }

            public CorrelationFragment Fragment { get; }

            public ParsedFrame EntryFrame { get; }
        }

        /// <summary>
        /// Indexed access to a root frame's execution path; it holds only the root reference and
        /// forwards count, indexing and IndexOf to it.
        /// </summary>
        private readonly struct ExecutionPathView
        {
            private readonly ParsedFrame _root;

            public ExecutionPathView(ParsedFrame root)
            {
                _root = root;
            }

            public int Count => _root.ExecutionPathCount;

            public ParsedFrame this[int index] => _root.GetExecutionPathFrame(index);

            public int IndexOf(ParsedFrame frame)
            {
                return _root.IndexOfInExecutionPath(frame);
            }
        }

        /// <summary>
        /// Returns the one multi-awaiter frame in the path whose task id equals the given
        /// continuation id, null if there is none, and throws if there are two or more.
        /// </summary>
        private static ParsedFrame FindSingleMultiAwaiter(ExecutionPathView executionPath, long continuationTaskId)
        {
            ParsedFrame foundFrame = null;

            for (var i = 0; i < executionPath.Count; i++)
            {
                var frame = executionPath[i];
                if (frame.Action != FrameAction.GetMultiAwaiter || frame.TaskInstanceId != continuationTaskId)
                {
                    continue;
                }

                if (foundFrame != null)
                {
                    throw new InvalidOperationException("Sequence contains more than one matching multi-awaiter frame");
                }

                foundFrame = frame;
            }

            return foundFrame;
        }

        /// <summary>
        /// Returns the closest enclosing callback-execution frame, or null if no ancestor is one.
        /// </summary>
        private static ParsedFrame FindNearestCallbackExecutionAncestor(ParsedFrame frame)
        {
            for (var ancestor = frame.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if (ancestor.Action == FrameAction.CallbackExecution)
                {
                    return ancestor;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks ahead from an enqueue for a callback that schedules the same task. Code frames do
        /// not count, and at most four other frames are checked. Example: with the match as the
        /// fifth non-code frame, the loop stops first and returns null.
        /// </summary>
        private static ParsedFrame FindNearbyAsyncCallback(ExecutionPathView executionPath, int enqueueOrdinal, ParsedFrame enqueueFrame)
        {
            var skipCount = 0;
            for (int idx = enqueueOrdinal + 1; idx < executionPath.Count; idx++)
            {
                var frame = executionPath[idx];
                if (frame.Action != FrameAction.CodeExecution)
                {
                    skipCount++;

                    if (skipCount > 4)
                    {
                        break;
                    }

                    if (frame.Action == FrameAction.AsyncCallbackScheduled && frame.TaskInstanceId == enqueueFrame.TaskInstanceId)
                    {
                        return frame;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks three fixed shapes in order: GetAwaiter two frames ahead with the callback at
        /// three, GetAwaiter one ahead with the callback at two, or the callback directly next.
        /// Each test first ensures the frames it reads are inside the path.
        /// </summary>
        private static ParsedFrame FindLegacyNearbyAsyncCallback(ExecutionPathView executionPath, int enqueueOrdinal)
        {
            if (enqueueOrdinal < executionPath.Count - 4 && executionPath[enqueueOrdinal + 2].Action == FrameAction.GetAwaiter && executionPath[enqueueOrdinal + 3].Action == FrameAction.AsyncCallbackScheduled)
            {
                return executionPath[enqueueOrdinal + 3];
            }
            
            if (enqueueOrdinal < executionPath.Count - 3 && executionPath[enqueueOrdinal + 1].Action == FrameAction.GetAwaiter && executionPath[enqueueOrdinal + 2].Action == FrameAction.AsyncCallbackScheduled)
            {
                return executionPath[enqueueOrdinal + 2];
            }
            
            if (enqueueOrdinal < executionPath.Count - 1 && executionPath[enqueueOrdinal + 1].Action == FrameAction.AsyncCallbackScheduled)
            {
                return executionPath[enqueueOrdinal + 1];
            }
            
            return null;
        }

        /// <summary>
        /// Same single-match rule as the view overload, but reads the path of an arbitrary root
        /// frame, such as a parent frame.
        /// </summary>
        private static ParsedFrame FindSingleMultiAwaiter(ParsedFrame executionPathRoot, long continuationTaskId)
        {
            ParsedFrame foundFrame = null;

            for (var i = 0; i < executionPathRoot.ExecutionPathCount; i++)
            {
                var frame = executionPathRoot.GetExecutionPathFrame(i);
                if (frame.Action != FrameAction.GetMultiAwaiter || frame.TaskInstanceId != continuationTaskId)
                {
                    continue;
                }

                if (foundFrame != null)
                {
                    throw new InvalidOperationException("Sequence contains more than one matching multi-awaiter frame");
                }

                foundFrame = frame;
            }

            return foundFrame;
        }

        /// <summary>
        /// Returns the only frame in the list with the given task id, null if there is none, and
        /// throws if the id appears twice.
        /// </summary>
        private static ParsedFrame FindSingleTaskFrame(List<ParsedFrame> frames, long taskInstanceId)
        {
            ParsedFrame foundFrame = null;

            for (var i = 0; i < frames.Count; i++)
            {
                var frame = frames[i];
                if (frame.TaskInstanceId != taskInstanceId)
                {
                    continue;
                }

                if (foundFrame != null)
                {
                    throw new InvalidOperationException("Sequence contains more than one matching task frame");
                }

                foundFrame = frame;
            }

            return foundFrame;
        }

        /// <summary>
        /// Finds the recorded continuation chain whose key frame has the given task id by a linear
        /// scan; false when none exists, and an exception when two keys share the id.
        /// </summary>
        private static bool TryFindSingleAsyncContinuation(Dictionary<ParsedFrame, List<ParsedFrame>> continuations, long taskInstanceId, out List<ParsedFrame> continuation)
        {
            continuation = null;
            var foundContinuation = false;

            foreach (var pair in continuations)
            {
                if (pair.Key.TaskInstanceId != taskInstanceId)
                {
                    continue;
                }

                if (foundContinuation)
                {
                    throw new InvalidOperationException("Sequence contains more than one matching async continuation");
                }

                continuation = pair.Value;
                foundContinuation = true;
            }

            return foundContinuation;
        }

        /// <summary>
        /// Scans the whole execution path of root; the callers pass a parent frame, which is
        /// dereferenced here.
        /// </summary>
        private static bool ExecutionPathContainsAction(ParsedFrame root, FrameAction action)
        {
            for (var i = 0; i < root.ExecutionPathCount; i++)
            {
                if (root.GetExecutionPathFrame(i).Action == action)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the one sibling state-machine entry for the frame's task, null if there is none,
        /// and throws on two or more; the frame must have a parent.
        /// </summary>
        private static ParsedFrame FindSingleStateMachinePeer(ParsedFrame frame)
        {
            ParsedFrame foundPeer = null;
            var siblings = frame.Parent.Children;
            for (var i = 0; i < siblings.Count; i++)
            {
                var sibling = siblings[i];
                if (sibling.Action != FrameAction.StateMachineEntry || sibling.TaskInstanceId != frame.TaskInstanceId)
                {
                    continue;
                }

                if (foundPeer != null)
                {
                    throw new InvalidOperationException("Sequence contains more than one matching state-machine peer");
                }

                foundPeer = sibling;
            }

            return foundPeer;
        }

        /// <summary>
        /// True when any frame in the list is a state-machine entry for the given task.
        /// </summary>
        private static bool ContainsStateMachinePeer(List<ParsedFrame> peers, long taskInstanceId)
        {
            for (var i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                if (peer.Action == FrameAction.StateMachineEntry && peer.TaskInstanceId == taskInstanceId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Skips code frames and reports whether the first other frame is an Exception; false when
        /// only code frames remain.
        /// </summary>
        private static bool NextNonCodeFrameIsException(ExecutionPathView executionPath, int startIndex)
        {
            for (var i = startIndex; i < executionPath.Count; i++)
            {
                if (executionPath[i].Action != FrameAction.CodeExecution)
                {
                    return executionPath[i].Action == FrameAction.Exception;
                }
            }

            return false;
        }

        /// <summary>
        /// True for an empty range, so a start index at or past the end passes.
        /// </summary>
        private static bool AllFramesCompleteTasks(ExecutionPathView executionPath, int startIndex)
        {
            for (var i = startIndex; i < executionPath.Count; i++)
            {
                if (executionPath[i].Action != FrameAction.CompletesTask)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only if every frame from startIndex is a completion for an id not currently on the
        /// stack; an empty range is true.
        /// </summary>
        private static bool RemainingFramesAreUnstackedCompletions(ExecutionPathView executionPath, int startIndex, Stack<long> stack)
        {
            for (var i = startIndex; i < executionPath.Count; i++)
            {
                var frame = executionPath[i];
                if (frame.Action != FrameAction.CompletesTask || stack.Contains(frame.TaskInstanceId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when an enclosing state-machine stage or completed state machine belongs to the
        /// given task, which means the completion happens inside that task's own run.
        /// </summary>
        private static bool HasStateMachineAncestor(ParsedFrame frame, long taskInstanceId)
        {
            for (var ancestor = frame.Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                if ((ancestor.Action == FrameAction.StateMachineExecutionStage || ancestor.Action == FrameAction.StateMachineExecutedToCompletion) && ancestor.TaskInstanceId == taskInstanceId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear check of the fragment's recorded state machines for the given task id.
        /// </summary>
        private static bool ContainsStateMachine(List<AsyncStateMachineInfo> stateMachines, long taskInstanceId)
        {
            for (var i = 0; i < stateMachines.Count; i++)
            {
                if (stateMachines[i].TaskInstanceId == taskInstanceId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the list on first use and inserts at the front, so the most recent push comes
        /// first and unwinding pops the later pushes before the earlier ones.
        /// </summary>
        private static void Prepend(ref List<long> values, long value)
        {
            values ??= new List<long>(2);
            values.Insert(0, value);
        }

#region Predicates

        /// <summary>
        /// For .NET 5 and later: an inferred callback matches a callback execution of the same
        /// task; otherwise a target matches if it runs, completes or advances the same task, or is
        /// a state-machine stage of the source's continuation.
        /// </summary>
        private bool AsyncCallbackPredicate_NetCore5(ParsedFrame source, ParsedFrame target, long sourceTaskInstanceId, long sourceContinuationTaskId)
        {
            if (source.InferredAsyncCallback && target.TaskInstanceId == sourceTaskInstanceId && target.Action == FrameAction.CallbackExecution)
            {
                return true;
            }

            return (target.TaskInstanceId == sourceTaskInstanceId && (target.Action == FrameAction.ExecuteTaskFromThreadPool
                                                                      || target.Action == FrameAction.CompletesTask 
                                                                      || target.Action == FrameAction.StateMachineExecutionStage
                                                                      || target.Action == FrameAction.StateMachineExecutedToCompletion 
                                                                      || target.Action == FrameAction.TimerCallbackCompletesTask)
                   || target.TaskInstanceId == sourceContinuationTaskId && target.Action == FrameAction.StateMachineExecutionStage);
        }

        /// <summary>
        /// For runtimes before 5: same rules as the .NET 5 predicate but without the
        /// inferred-callback and timer-completion matches.
        /// </summary>
        private bool AsyncCallbackPredicate_NetCore3(ParsedFrame source, ParsedFrame target, long sourceTaskInstanceId, long sourceContinuationTaskId)
        {
            return target.TaskInstanceId == sourceTaskInstanceId && (target.Action == FrameAction.ExecuteTaskFromThreadPool
                                                                          || target.Action == FrameAction.CompletesTask
                                                                          || target.Action == FrameAction.StateMachineExecutionStage
                                                                          || target.Action == FrameAction.StateMachineExecutedToCompletion)
                                                                  || target.TaskInstanceId == sourceContinuationTaskId && target.Action == FrameAction.StateMachineExecutionStage;
        }

        /// <summary>
        /// Matches the same frame kinds as the pre-5 async rule; the multi-await case passes the
        /// multi-awaiter as the source.
        /// </summary>
        private bool MultiAwaitCallbackPredicate(ParsedFrame source, ParsedFrame target, long sourceTaskInstanceId, long sourceContinuationTaskId)
        {
            return target.TaskInstanceId == sourceTaskInstanceId && (target.Action == FrameAction.ExecuteTaskFromThreadPool
                                                                          || target.Action == FrameAction.CompletesTask
                                                                          || target.Action == FrameAction.StateMachineExecutionStage
                                                                          || target.Action == FrameAction.StateMachineExecutedToCompletion)
                                                                  || target.TaskInstanceId == sourceContinuationTaskId && target.Action == FrameAction.StateMachineExecutionStage;
        }

        /// <summary>
        /// A timer connection continues where the same task is completed, either by a timer
        /// callback or by an ordinary completion.
        /// </summary>
        private bool TimerPredicate(ParsedFrame source, ParsedFrame target, long sourceTaskInstanceId)
        {
            return target.TaskInstanceId == sourceTaskInstanceId &&
                   (target.Action == FrameAction.TimerCallbackCompletesTask || target.Action == FrameAction.CompletesTask);
        }

        /// <summary>
        /// IO completions are paired by the instance id of the method call, not by task ids.
        /// </summary>
        private bool IOCallbackPredicate(ParsedFrame source, ParsedFrame target)
        {
            return target.Action == FrameAction.IOCallbackCompleted && target.MethodCall.InstanceId == source.MethodCall.InstanceId;
        }

        /// <summary>
        /// A thread-pool stage continues only at a state-machine stage of the same task.
        /// </summary>
        private bool ThreadPoolStagePredicate(ParsedFrame source, ParsedFrame target, long sourceTaskInstanceId)
        {
            return target.Action == FrameAction.StateMachineExecutionStage && target.TaskInstanceId == sourceTaskInstanceId;
        }

        /// <summary>
        /// A thread-pool task continues where the same task is run from the pool, executes a
        /// callback, or advances its state machine.
        /// </summary>
        private bool ThreadPoolTaskPredicate(ParsedFrame source, ParsedFrame target, long sourceTaskInstanceId)
        {
            return target.TaskInstanceId == sourceTaskInstanceId && (target.Action == FrameAction.ExecuteTaskFromThreadPool
                                                                     || target.Action == FrameAction.CallbackExecution
                                                                     || target.Action == FrameAction.StateMachineExecutionStage);
        }

        /// <summary>
        /// Context zero never matches, so frames with no recorded execution context cannot be
        /// paired this way.
        /// </summary>
        private static bool ExecutionContextCallbackPredicate(ParsedFrame source, ParsedFrame target)
        {
            return source.ExecutionContextId != 0 && source.ExecutionContextId == target.ExecutionContextId && target.Action == FrameAction.CallbackExecution;
        }

#endregion

        /// <summary>
        /// Tolerates a null explainer, so callers may use it without their own null check.
        /// </summary>
        private void ExplainExecutionStep(ICorrelationExplainer explainer, long attemptId, string details)
        {
            if (explainer != null)
            {
                explainer.Explain(attemptId, CorrelationExplainGroup.ExecutionStep, details);
            }
        }
    }
}
