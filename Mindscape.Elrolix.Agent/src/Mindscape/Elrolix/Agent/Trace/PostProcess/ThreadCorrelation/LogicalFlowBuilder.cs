/*
 * Reshapes a parsed call tree into a list of standalone logical-flow trees. BuildFromCallTree
 * builds the root's execution path and runs a non-recursive filter pass over it; the pass removes
 * frames by splicing their children into the parent. Each surviving top-level frame is then
 * detached, its execution path is rebuilt, and it runs through the continuation-inference filter
 * and a recursive transform pass. After the transforms, children of concurrent-task completions,
 * other than callback children, are split off as flows of their own. A single static instance of
 * each filter and transformer serves every call, and a recursive filter variant indexes frames by
 * action instead.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public static class LogicalFlowBuilder
{
    /// <summary>
    /// Returns null rather than an empty list when filtering leaves no top-level calls. Otherwise,
    /// frames split off from a tree are added to the list before the tree they came from.
    /// </summary>
    public static List<ParsedFrame> BuildFromCallTree(ParsedFrame callTree)
    {
        // The filter pass reads ExecutionPathCount and GetExecutionPathFrame, so the path must
        // exist before it runs.
        callTree.BuildExecutionPath();

        // Phase 1 (non-recursive): filter top-level execution path children for logical flow
        var logicalFlowTopLevelCalls = FilterCallsForLogicalFlow_NonRecursive(callTree);
        // This only happens when the root itself was filtered out and had no children to promote.
        if (logicalFlowTopLevelCalls.Count == 0)
        {
            return null;
        }

        // Phase 3 (isolated recursion): transform each child into a standalone flow tree
        var flows = new List<ParsedFrame>();
        foreach (var item in logicalFlowTopLevelCalls)
        {
            // Detach from parent and rebuild execution path so recursion is confined
            item.Parent = null;
            // Filtering has restructured the tree, and the loop below walks ExecutionPathCount of
            // the transformed tree, so the path is rebuilt here for the detached frame.
            item.BuildExecutionPath();

            // Connect discrete async continuation chains before transforms
            _inferAsyncContinuationChainsFilter.Apply(item);

            // A transformer may return a different frame from the one passed in, so the returned
            // frame is the one kept as the flow.
            var flowTree = ApplyTransformsToLogicalFlow(item);

            // We need to iterate up front, before we call ApplyTransformsToLogicalFlow, but if there is a transform that
            // moves nodes into the execution path, then we would need to re-run filters. THis whole thing is really iffy
            // because it is order-dependent
            for (var i = 0; i < flowTree.ExecutionPathCount; i++)
            {
                var node = flowTree.GetExecutionPathFrame(i);
                // Only frames already on the execution path are checked, so a
                // CompletesConcurrentTask frame that sits elsewhere in the tree keeps all its
                // children.
                if (node.Action == FrameAction.CompletesConcurrentTask)
                {
                    for (var j = 0; j < node.ChildCount; j++)
                    {
                        var child = node.Children[j];

                        // Keep the known call, the callback (which will become a new flow when we run this same logic down below)
                        // and the execution context start
                        if (child.Action != FrameAction.ConcurrentTaskCallback)
                        {
                            // Removing by index while iterating needs the j-- below, so the next
                            // child is not skipped. For example, with children [A, Callback, B], A
                            // is removed, j returns to 0 and lands on Callback, which is kept,
                            // then B is removed. The node ends with [Callback].
                            node.Children.Remove(child);
                            j--;
                            child.Parent = null;
                            // The detached child becomes its own flow and is not transformed again
                            // here.
                            flows.Add(child);
                        }
                    }
                }
            }

            flows.Add(flowTree);
        }

        return flows;
    }

    // Helper filters to reduce code duplication
    private static readonly DoubleDispatchFilter _doubleDispatchFilter = new();
    /// <summary>
    /// These instances are created once and reused for every frame of every tree this class
    /// processes.
    /// </summary>
    private static readonly InlineStateMachineFilter _inlineStateMachineFilter = new();
    private static readonly DetectAsyncContinuationChainsFilter _detectAsyncContinuationChainsFilter = new();
    private static readonly DetectExecutionStagesRunningToCompletionFilter _detectExecutionStagesRunningToCompletionFilter = new();
    private static readonly DetectStateMachinesRunningToCompletionFilter _detectStateMachinesRunningToCompletionFilter = new();
    private static readonly EnqueueTaskToThreadPoolFilter _enqueueTaskToThreadPoolFilter = new();
    private static readonly InlineCallbacksFilter _inlineCallbacksFilter = new();
    private static readonly InlineAsyncAwaitFilter _inlineAsyncAwaitFilter = new();
    private static readonly SynchronousTaskCompletionFilter _synchronousTaskCompletionFilter = new();
    private static readonly ShortBlockingFilter _shortBlockingFilter = new();
    private static readonly DefaultExecutionContextFilter _defaultExecutionContextFilter = new();
    private static readonly CompletesTaskFilter _completesTaskFilter = new();
    private static readonly IgnoredFramesFilter _ignoredFramesFilter = new();
    /// <summary>
    /// Unlike the filters above, this one is applied directly from BuildFromCallTree, not through
    /// ApplyActionSpecificFilters.
    /// </summary>
    private static readonly InferAsyncContinuationChainsFilter _inferAsyncContinuationChainsFilter = new();

    // Helper Transformers to reduce code duplication
    private static readonly RunTaskWrapperTransformer _runTaskWrapperTransformer = new();
    /// <summary>
    /// The transformers are used only by ApplyTransformsToLogicalFlow, in the fixed order written
    /// there.
    /// </summary>
    private static readonly EnqueueTaskToThreadPoolTransformer _enqueueTaskToThreadPoolTransformer = new();
    private static readonly AsyncCallbackScheduledTransformer _asyncCallbackScheduledTransformer = new();
    private static readonly AsyncCallbackContinuationAddedTransformer _asyncCallbackContinuationAddedTransformer = new();
    private static readonly ThreadExitTransformer _threadExitTransformer = new();
    private static readonly ExceptionCancelsTaskTransformer _exceptionCancelsTaskTransformer = new();
    private static readonly ContinueWithTransformer _continueWithTransformer = new();
    private static readonly MultiAwaitTransformer _multiAwaitTransformer = new();
    private static readonly TimerDelayTransformer _timerDelayTransformer = new();
    private static readonly ConcurrentCallbackTransformer _concurrentCallbackTransformer = new();
    private static readonly CallbackExecutionTransformer _callbackExecutionTransformer = new();

    /// <summary>
    /// Visits the root's execution path frames bottom-up without recursion, so every frame is
    /// filtered after its descendants. A filtered frame has its children promoted into its parent.
    /// If the root itself is filtered, its children become the result.
    /// </summary>
    public static List<ParsedFrame> FilterCallsForLogicalFlow_NonRecursive(ParsedFrame rootFrame)
    {
        // Phase 1: Scan execution path - collect filtered items + allocate bucket lists for sub-filtered actions
        var epCount = rootFrame.ExecutionPathCount;
        // Each path frame is written once its subtree is finished, so the array holds the path in
        // post-order. For a root R with children A (child A1) and B, the path R, A, A1, B yields
        // [A1, A, B, R].
        var eccFrames = new ParsedFrame[epCount];
        var eccCount = 0;
        // The counts only presize the lists built in the second scan.
        var awaitsCount = 0;
        var frameCount = 0;
        for (var i = 0; i < epCount; i++)
        {
            var frame = rootFrame.GetExecutionPathFrame(i);
            if (frame.Action == FrameAction.AwaitingTaskCompletion)
            {
                awaitsCount++;
            }
            else if (frame.Action == FrameAction.ExecutionContextIdentified)
            {
                eccCount++;
            }

            var nextFrame = i + 1 < epCount ? rootFrame.GetExecutionPathFrame(i + 1) : null;
            // The next frame is not this frame's child, so this frame's subtree is complete and it
            // can be recorded.
            if (nextFrame == null || nextFrame.Parent != frame)
            {
                eccFrames[frameCount++] = frame;
                // Climbs the ancestors whose subtrees are also complete, stopping at the first one
                // whose execution path contains the next frame. With the R, A, A1, B path, at A1
                // the next frame is B: A is recorded because B is outside its path, and the climb
                // stops at R.
                for (var checkFrame = frame.Parent; checkFrame != null && (nextFrame == null || checkFrame.IndexOfInExecutionPath(nextFrame) < 0); checkFrame = checkFrame.Parent)
                {
                    eccFrames[frameCount++] = checkFrame;
                }
            }
        }

        // Phase 1.5: Build separate lists for sub-filter actions
        List<ParsedFrame> eccList = eccCount > 0 ? new(eccCount) : null;
        List<ParsedFrame> awaitsList = awaitsCount > 0 ? new(awaitsCount) : null;
        for (var i = 0; i < epCount; i++)
        {
            var frame = rootFrame.GetExecutionPathFrame(i);
            if (frame.Action == FrameAction.AwaitingTaskCompletion)
            {
                awaitsList.Add(frame);
            }
            else if (frame.Action == FrameAction.ExecutionContextIdentified)
            {
                eccList.Add(frame);
            }
        }

        if (eccList != null)
        {
            // Frames dropped here leave their parent's Children but keep their Parent reference
            // and stay in eccFrames.
            ReduceToDistinctExecutionContexts(eccList);
        }

        // Phase 1.5: Identify double-dispatch / state-machine callbacks for consideration in the filter phase
        var context = new LogicalFlowFilterContext
        {
            AwaitingTaskCompletions = awaitsList
        };

        // Phase 2: Filter from encoded frames instead of frame and its parents
        for (var i = 0; i < eccFrames.Length; i++)
        {
            var frame = eccFrames[i];
            // Non-root frames without a parent are skipped, because PromoteChildren needs a parent
            // to splice into.
            if (frame == rootFrame || frame.Parent != null)
            {
                // The double-dispatch filter is tried first. The action-specific filters run only
                // if it declines the frame.
                if (_doubleDispatchFilter.Filter(frame, context))
                {
                    if (frame == rootFrame)
                    {
                        // The root is last in post-order, so every descendant has already been
                        // filtered. Its children are returned as the top-level calls.
                        return rootFrame.Children;
                    }

                    // Because processing is post-order, the children promoted here have already
                    // been through filtering themselves.
                    PromoteChildren(frame);
                }
                else if (ApplyActionSpecificFilters(frame, context))
                {
                    if (frame == rootFrame)
                    {
                        return rootFrame.Children;
                    }

                    PromoteChildren(frame);
                }
            }
        }

        // The root survived, so it is returned as the single top-level call.
        return [rootFrame];
    }

    /// <summary>
    /// Replaces a frame with its children at the same position in the parent's list, keeping
    /// sibling order.
    /// </summary>
    private static void PromoteChildren(ParsedFrame frame)
    {
        // We filtered this frame out - move any children up push of it's parent
        var parent = frame.Parent;
        var indexToReplace = parent.Children.IndexOf(frame);
        // Besides an unexpected inconsistency, this also catches execution-context frames removed
        // from Children by ReduceToDistinctExecutionContexts. Such a frame still has its Parent
        // set, and it is left as it is.
        if (indexToReplace < 0)
        {
            // This should not happen. This frame should be in its parent's children collection
            return;
        }
        
        if (frame.ChildCount == 0)
        {
            parent.Children.RemoveAt(indexToReplace);
        }
        else if (frame.ChildCount == 1)
        {
            // A single child is swapped in place, which avoids shifting the list with a remove and
            // insert.
            var child = frame.Children[0];
            child.Parent = parent;
            parent.Children[indexToReplace] = child;
        }
        else
        {
            // For example, parent children [X, F, Y] with F's children [C1, C2] become [X, C1, C2,
            // Y].
            foreach (var child in frame.Children)
            {
                child.Parent = parent;
            }
            
            // Nuke the frame to be replaced
            parent.Children.RemoveAt(indexToReplace);
            
            // And insert the children in its place
            parent.Children.InsertRange(indexToReplace, frame.Children);
        }
        
        // The detached frame's own Children list is not cleared, so it still references the
        // promoted children.
        frame.Parent = null;
    }

    /// <summary>
    /// Recursive variant of the filter pass. It hands the filters an action-to-frames index through
    /// ActionSets instead of the await list. It reads rootFrame.ExecutionPath, so the path must
    /// already be built.
    /// </summary>
    public static List<ParsedFrame> FilterCallsForLogicalFlow(ParsedFrame rootFrame)
    {
        var filtered = false;
        
        // Build index of action-sensitive frames
        var dict = new Dictionary<FrameAction, List<ParsedFrame>>();
        foreach (var frame in rootFrame.ExecutionPath)
        {
            // Frames are grouped by action in execution-path order.
            if (!dict.ContainsKey(frame.Action))
            {
                dict.Add(frame.Action, []);
            }   

            dict[frame.Action].Add(frame);
        }
        
        // Only retain distinct execution contexts
        if (dict.ContainsKey(FrameAction.ExecutionContextIdentified))
        {
            // I found some additional cases of duplicate nested execution context frames
            // Not seeing anything negative in tests yet - keep an eye out
            ReduceToDistinctExecutionContexts(dict[FrameAction.ExecutionContextIdentified]);
        }

        // Identify double-dispatch / state-machine callbacks for consideration in the filter phase
        var context = new LogicalFlowFilterContext
        {
            ActionSets = dict
        };

        // Go through all children of root frame first
        var children = FilterCallsForLogicalFlow(rootFrame, context, ref filtered);
        // The flag is set only when the root frame itself was filtered. Filtering of deeper frames
        // is absorbed into their parents' children lists.
        if (filtered)
        {
            // Top-level filter applied somewhere down the chain - return
            return children;
        }

        // If this frame wasn't filtered, still return the frame itself (might be important when we look
        // at child-to-parent frame mappings using e.g mapping notation)
        return [rootFrame];
    }

    /// <summary>
    /// For each (parent CallId, ExecutionContextId) key, only the last frame in list order stays in
    /// the parent's Children. Frames with no parent or a zero context id are left alone. The input
    /// list itself is not changed. For example, parent P with children E1 and E2 that share context
    /// 5 keeps only E2.
    /// </summary>
    private static void ReduceToDistinctExecutionContexts(List<ParsedFrame> executionContextFrames)
    {
        if (executionContextFrames.Count < 2)
        {
            return;
        }

        // Key: (parentCallId, executionContextId) ensures dedup only applies within the same parent scope.
        // This prevents nested async continuations from losing their inner execution frames.
        var seen = new Dictionary<(int ParentCallId, long ExecutionContextId), ParsedFrame>(executionContextFrames.Count);
        foreach (var frame in executionContextFrames)
        {
            if (frame.Parent != null && frame.ExecutionContextId != 0L)
            {
                var key = (frame.Parent.CallId, frame.ExecutionContextId);
                if (seen.TryGetValue(key, out var existing))
                {
                    if (frame.Parent != existing.Parent)
                    {
                        // Two different parent objects that report the same CallId make the key
                        // ambiguous, and this aborts the whole pass.
                        throw new InvalidOperationException("Boo");
                    }

                    // The check above makes existing.Parent the same object as frame.Parent, so
                    // this removes the earlier duplicate from the shared parent.
                    frame.Parent.Children.Remove(existing);
                }

                seen[key] = frame;
            }
        }
    }

    /// <summary>
    /// Filters the children before the frame itself. It returns the frame's children when the frame
    /// is filtered out, and null when it is kept; the flag tells the caller which case applies.
    /// </summary>
    private static List<ParsedFrame> FilterCallsForLogicalFlow(ParsedFrame frame, LogicalFlowFilterContext context, ref bool filtered)
    {
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        List<ParsedFrame> filteredChildren = null;
        var childrenChanged = false;
        foreach (var child in frame.Children)
        {
            var childFiltered = false;
            var replacementChildren = FilterCallsForLogicalFlow(child, context, ref childFiltered);
            if (childFiltered)
            {
                // The replacement list is created lazily at the first filtered child and seeded
                // with the unchanged siblings before it. With children [A, B, C] where B is
                // filtered and holds [B1, B2], the list becomes [A, B1, B2] and then [A, B1, B2,
                // C].
                if (filteredChildren == null)
                {
                    filteredChildren = [];

                    var index = frame.Children.IndexOf(child);
                    if (index > 0)
                    {
                        filteredChildren.AddRange(frame.Children.Take(index));
                    }
                }

                // A filtered child with no children of its own contributes nothing, so it simply
                // disappears.
                if (replacementChildren != null)
                {
                    filteredChildren.AddRange(replacementChildren);
                }

                childrenChanged = true;
            }
            else if (filteredChildren != null)
            {
                filteredChildren.Add(child);
            }
        }

        if (childrenChanged)
        {
            // The replacement lists are the filtered children's own Children, not this list, so
            // clearing it does not lose them. Each promoted frame is then reparented to this
            // frame.
            frame.Children.Clear();
            filteredChildren.ForEach(child =>
            {
                frame.Children.Add(child);
                child.Parent = frame;
            });
        }

        if (_doubleDispatchFilter.Filter(frame, context))
        {
            filtered = true;
            // The caller splices these children in place of this frame.
            return frame.Children;
        }

        if (ApplyActionSpecificFilters(frame, context))
        {
            filtered = true;
            return frame.Children;
        }

        filtered = false;
        return null;
    }

    /// <summary>
    /// Each filter runs only for its matching action, and the first filter that accepts the frame
    /// ends the checks. StateMachineEntry is the only action with two candidates: inlining is tried
    /// before detecting a machine running to completion.
    /// </summary>
    private static bool ApplyActionSpecificFilters(ParsedFrame frame, LogicalFlowFilterContext context)
    {
        if (frame.Action == FrameAction.StateMachineEntry && _inlineStateMachineFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.AwaitingTaskCompletion && _detectAsyncContinuationChainsFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.StateMachineExecutionStage && _detectExecutionStagesRunningToCompletionFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.StateMachineEntry && _detectStateMachinesRunningToCompletionFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.EnqueueTaskToThreadPool && _enqueueTaskToThreadPoolFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.CallbackExecution && _inlineCallbacksFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.AsyncCallbackScheduled && _inlineAsyncAwaitFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.SetTaskResult && _synchronousTaskCompletionFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.BlockingOnTaskCompletion && _shortBlockingFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.ExecutionContextIdentified && _defaultExecutionContextFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.CompletesTask && _completesTaskFilter.Filter(frame, context))
        {
            return true;
        }

        if (frame.Action == FrameAction.Ignore && _ignoredFramesFilter.Filter(frame, context))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the transformers in a fixed order, each against the frame returned by the previous
    /// step. A transformer that returns a frame with a new action therefore reaches only later
    /// checks, never earlier ones. The frame's children are then transformed recursively, and the
    /// possibly replaced frame is returned.
    /// </summary>
    private static ParsedFrame ApplyTransformsToLogicalFlow(ParsedFrame frame)
    {
        if (frame == null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        if (frame.Action == FrameAction.RunTaskWrapper)
        {
            frame = _runTaskWrapperTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.EnqueueTaskToThreadPool)
        {
            frame = _enqueueTaskToThreadPoolTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.AsyncCallbackScheduled)
        {
            frame = _asyncCallbackScheduledTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.AsyncCallbackContinuationAdded)
        {
            frame = _asyncCallbackContinuationAddedTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.ThreadExit)
        {
            frame = _threadExitTransformer.Transform(frame);
        }

        if (frame.CallType == ProfiledCallType.Exception)
        {
            frame = _exceptionCancelsTaskTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.AsyncContinuationContinueWith)
        {
            frame = _continueWithTransformer.Transform(frame);
        }

        // An AsyncCallbackScheduled or AsyncContinuationContinueWith frame that kept its action
        // after the earlier transformer also passes through here.
        if (frame.Action == FrameAction.GetAwaiter || frame.Action == FrameAction.AsyncCallbackScheduled || frame.Action == FrameAction.AsyncContinuationContinueWith)
        {
            frame = _multiAwaitTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.TimerDelay)
        {
            frame = _timerDelayTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.CompletesTask)
        {
            frame = _concurrentCallbackTransformer.Transform(frame);
        }

        if (frame.Action == FrameAction.CallbackExecution)
        {
            frame = _callbackExecutionTransformer.Transform(frame);
        }

        // A leaf needs no recursion and is returned as transformed.
        if (frame.ChildCount == 0)
        {
            return frame;
        }

        // Optimisation for a single child
        if (frame.ChildCount == 1)
        {
            // A single child needs no snapshot, because nothing else in this list can be moved
            // while it is transformed.
            var existingChild = frame.Children[0];
            var transformedChild = ApplyTransformsToLogicalFlow(existingChild);
            if (transformedChild != existingChild)
            {
                Reparent(frame, existingChild, transformedChild);
            }

            return frame;
        }

        // Process _all_ children, allowing them to be transformed and reassigned to the best parent
        var childrenCount = frame.ChildCount;
        // Child transforms and Reparent can change frame.Children during the loop, so a snapshot
        // is iterated instead. A rented array may be longer than requested, so only the first
        // childrenCount entries are used.
        var childrenArr = System.Buffers.ArrayPool<ParsedFrame>.Shared.Rent(childrenCount);
        frame.Children.CopyTo(childrenArr, 0);

        try
        {
            for (var i = 0; i < childrenCount; i++)
            {
                var existingChild = childrenArr[i];
                // A child moved to another parent by an earlier sibling's transform is skipped.
                if (existingChild.Parent == frame)
                {
                    var transformedChild = ApplyTransformsToLogicalFlow(existingChild);
                    if (transformedChild != existingChild)
                    {
                        Reparent(frame, existingChild, transformedChild);
                    }
                }
            }
        }
        finally
        {
            // The slots are cleared so the shared pool does not keep frames reachable after the
            // array is returned.
            Array.Clear(childrenArr, 0, childrenCount);
            System.Buffers.ArrayPool<ParsedFrame>.Shared.Return(childrenArr);
        }

        return frame;
    }

    /// <summary>
    /// Puts the new frame at the old frame's index. The index is taken before the removal, so the
    /// new frame lands in the same place. frameToRemove must be in parent.Children; otherwise the
    /// index is -1 and Insert throws. The removed frame's Parent is not reset.
    /// </summary>
    private static void Reparent(ParsedFrame parent, ParsedFrame frameToRemove, ParsedFrame frameToAdd)
    {
        var index = parent.Children.IndexOf(frameToRemove);
        parent.Children.Remove(frameToRemove);
        frameToAdd.Parent = parent;
        parent.Children.Insert(index, frameToAdd);
    }
}
