namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class AsyncCallbackContinuationAddedTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            // Only AsyncCallbackContinuationAdded frames are rewritten. Every other frame is
            // passed back unchanged so the next transformer can look at it.
            if (frame.Action != FrameAction.AsyncCallbackContinuationAdded)
            {
                return frame;
            }

            // Only the shape with a single EnqueueTaskToThreadPool child is handled. Any other
            // shape is returned as is.
            if (frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.EnqueueTaskToThreadPool)
            {
                IEnumerable<ParsedFrame> ancestors = frame.GetAncestors();

                if (frame.Parent != null)
                {
                    ParsedFrame root = frame.GetRoot();

                    // Counts non-CodeExecution frames after this one in the root's execution path.
                    // A value of 2 skips the first one (normally the enqueue child) and picks the
                    // second. For example, with the path [this, Enqueue, GetAwaiter], GetAwaiter
                    // is chosen.
                    int? switchLocked = 2;
                    ParsedFrame nextActionFrame = null;
                    bool found = false;

                    for (int a = 0; a < root.ExecutionPathCount; a++)
                    {
                        ParsedFrame item = root.GetExecutionPathFrame(a);

                        if (item.Action != FrameAction.CodeExecution)
                        {
                            if (!found)
                            {
                                // Only CodeExecution frames are passed over, so every other
                                // action, including Ignore, still counts toward the two steps.
                                found = item == frame;
                            }

                            else if (--switchLocked == 0)
                            {
                                nextActionFrame = item;
                                break;
                            }
                        }
                    }

                    if (nextActionFrame != null)
                    {
                        if (nextActionFrame.Action == FrameAction.GetAwaiter || nextActionFrame.Action == FrameAction.AsyncCallbackContinuationAdded)
                        {
                            // The await is treated as scheduled only when the following await or
                            // continuation refers to the task this frame continues. In every other
                            // case the frame falls through to the thread-pool case.
                            if (nextActionFrame.TaskInstanceId == frame.ContinuationTaskId)
                            {
                                return this.HandleAsyncCallbackScheduledCase(frame, ancestors, nextActionFrame.TaskInstanceId);
                            }
                        }
                    }
                }

                return this.HandleExecuteStageFromThreadPoolCase(frame);
            }

            return frame;
        }

        /// <summary>
        /// Handles the case where the callback will eventually be enqueued to the thread pool (probably through a frame
        /// containing the state machine box MoveNext). We're not sure we actually need this file yet, as all that
        /// may be needed is a filter to remove the AsyncCallbackContinuationAdded / AsyncCallbackScheduled calls that
        /// we're now no longer expecting.
        /// </summary>
        internal ParsedFrame HandleAsyncCallbackScheduledCase(ParsedFrame frame, IEnumerable<ParsedFrame> ancestors, long taskInstanceId)
        {
            // The old ID is kept because, once it has been overwritten below, it is the only way
            // to find the earlier AsyncCallbackScheduled that points at it.
            long taskInstanceIdToRemove = frame.TaskInstanceId;

            frame.Action = FrameAction.AsyncCallbackScheduled;
            frame.TaskInstanceId = taskInstanceId;

            // The enqueue child is marked Ignore before it is removed, so any code that still
            // holds a reference to it skips it.
            frame.Children[0].Action = FrameAction.Ignore;
            frame.Children.Remove(frame.Children[0]);

            ParsedFrame stateMachineAncestor = null;

            foreach (ParsedFrame ancestor in ancestors)
            {
                if (ancestor.Action == FrameAction.StateMachineEntry)
                {
                    stateMachineAncestor = ancestor;
                    break;
                }
            }

            // This comparison uses the TaskInstanceId that was reassigned a few lines above, not
            // the one the frame started with.
            if (stateMachineAncestor != null && 
                stateMachineAncestor.TaskInstanceId == frame.TaskInstanceId)
            {
                for (int a = 0; a < stateMachineAncestor.ExecutionPathCount; a++)
                {
                    if (stateMachineAncestor.GetExecutionPathFrame(a).Action == FrameAction.EnqueueTaskToThreadPool)
                    {
                        // we don't want to alter the set of frames because this
                        // await will eventually result in a call being
                        // enqueued to the thread pool (will be picked up by a
                        // get awaiter)
                        return frame;
                    }
                }

                int callbackScheduledIndex = stateMachineAncestor.IndexOfInExecutionPath(frame);

                // An index of 0 means there is no previous frame, and -1 means the frame is not in
                // this path. In both cases nothing is hidden.
                if (callbackScheduledIndex > 0)
                {
                    ParsedFrame previousFrame = stateMachineAncestor.GetExecutionPathFrame(callbackScheduledIndex - 1);

                    if (previousFrame.Action == FrameAction.AsyncCallbackScheduled && previousFrame.ContinuationTaskId == taskInstanceIdToRemove)
                    {
                        previousFrame.Action = FrameAction.Ignore;
                    }
                }
            }

            return frame;
        }

        /// <summary>
        /// Handles the case where the continuation is enqueued to the thread pool for execution.
        /// </summary>
        internal ParsedFrame HandleExecuteStageFromThreadPoolCase(ParsedFrame frame)
        {
            // Take the child, which should be an EnqueueTaskToThreadPool frame,
            // change its action and return it in place of the current frame.

            frame.Children[0].Action = FrameAction.ExecuteStageFromThreadPool;

            return frame.Children[0];
        }
    }
}
