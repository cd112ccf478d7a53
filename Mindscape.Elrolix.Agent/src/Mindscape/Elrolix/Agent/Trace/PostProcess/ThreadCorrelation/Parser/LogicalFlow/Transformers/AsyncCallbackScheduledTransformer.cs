/*
 * Rewrites AsyncCallbackScheduled frames in place within the parsed frame tree; frames with any
 * other action pass through untouched. Transform first drops a lone EnqueueTaskToThreadPool child,
 * then finds the nearest StateMachineEntry ancestor. If there is one,
 * HandleContainedInStateMachineCase compares task IDs and either relinks the await chain through
 * UpdateStateMachineAwaitChain or marks the frame Ignore. Those steps change actions and task or
 * continuation IDs on the frame and on nearby sibling frames. Transform returns the same frame in
 * every case.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class AsyncCallbackScheduledTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.AsyncCallbackScheduled)
            {
                return frame;
            }

            // Clearing the enqueue child leaves the scheduled frame as a leaf, which the
            // ChildCount == 0 test in HandleContainedInStateMachineCase relies on.
            if (frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.EnqueueTaskToThreadPool)
            {
                /*
                 * Matches the below structure. 
                 * 
                 *  - [QueueUserWorkItem] Microsoft.DependencyInjection.StateMachine::MoveNext
                 *    + [SchedulesContinuation] None
                 *    + [AsyncCallbackScheduled] None
                 *      - [Enqueue Task To ThreadPool] System.Runtime.CompilerServices.AsyncMethodBuilderCore+<>c::<ThrowAsync>b__7_1
                 */
                frame.Children.Clear();
            }

            // Without a StateMachineEntry ancestor nothing else changes and the frame is returned
            // as it stands.
            ParsedFrame stateMachineFrameAncestor = FindStateMachineAncestor(frame);

            if (stateMachineFrameAncestor != null)
            {
                this.HandleContainedInStateMachineCase(frame, stateMachineFrameAncestor);
            }

            return frame;
        }

        internal void HandleContainedInStateMachineCase(ParsedFrame frame, ParsedFrame stateMachineFrame)
        {
            // UpdateStateMachineAwaitChain can swap the frame's IDs so that its continuation
            // becomes the old task ID, which equals the state machine's task. The second check
            // below reads those updated IDs, so it can then match as well.
            if (stateMachineFrame.TaskInstanceId == frame.TaskInstanceId)
            {
                this.UpdateStateMachineAwaitChain(frame, stateMachineFrame);
            }

            if (stateMachineFrame.TaskInstanceId != frame.TaskInstanceId && stateMachineFrame.TaskInstanceId == frame.ContinuationTaskId)
            {
                // Only a bare callback that is the state machine's first direct child qualifies;
                // it is ignored, and a matching continuation among the state machine's siblings is
                // turned back into AsyncCallbackScheduled.
                if (frame.Parent == stateMachineFrame && 
                    stateMachineFrame.Children[0] == frame &&
                    frame.ChildCount == 0)
                {
                    if (stateMachineFrame.Parent != null)
                    {
                        // FindSingleAssociatedContinuation returns null when nothing matches and
                        // throws when two siblings match.
                        ParsedFrame prevFrame = FindSingleAssociatedContinuation(stateMachineFrame);

                        if (prevFrame != null)
                        {
                            prevFrame.Action = FrameAction.AsyncCallbackScheduled;
                        }
                    }

                    frame.Action = FrameAction.Ignore;
                }
            }
        }

        /// <summary>
        /// Works on three spots in turn: other scheduled callbacks in the parent's path, the end of
        /// the outer state machine's path, and the state machine's next sibling. Example: frame
        /// task 7, continuation 9; one other scheduled frame with task 3 and continuation 12; a
        /// GetAwaiter with task 3. The frame becomes AsyncCallbackContinuationAdded with task 12
        /// and continuation 7.
        /// </summary>
        internal void UpdateStateMachineAwaitChain(ParsedFrame frame, ParsedFrame stateMachineFrame)
        {
            ParsedFrame parent = frame.Parent;
            int callbackScheduledCount = 0;
            ParsedFrame callbackScheduledFrame = null;

            for (int a = 0; a < parent.ExecutionPathCount; a++)
            {
                ParsedFrame item = parent.GetExecutionPathFrame(a);

                // The frame itself can be found in its parent's execution path, so it is excluded
                // from the count.
                if (item != frame && item.Action == FrameAction.AsyncCallbackScheduled)
                {
                    callbackScheduledCount++;
                    callbackScheduledFrame = item;

                    // Only the case of exactly one other scheduled callback is handled, so
                    // counting stops at two.
                    if (callbackScheduledCount > 1)
                    {
                        break;
                    }
                }
            }

            if (callbackScheduledCount == 1)
            {
                bool foundGetAwaiter = false;

                for (int b = 0; b < parent.ExecutionPathCount; b++)
                {
                    ParsedFrame item = parent.GetExecutionPathFrame(b);

                    if (item.Action == FrameAction.GetAwaiter && item.TaskInstanceId == callbackScheduledFrame.TaskInstanceId)
                    {
                        foundGetAwaiter = true;
                        break;
                    }
                }

                if (foundGetAwaiter)
                {
                    frame.Action = FrameAction.AsyncCallbackContinuationAdded;
                    frame.ContinuationTaskId = frame.TaskInstanceId;
                    frame.TaskInstanceId = callbackScheduledFrame.ContinuationTaskId;
                }
            }

            // The outer state machine above this one. If the frame is second to last in that
            // ancestor's path and the last entry schedules a callback continuing the ancestor's
            // task, that entry becomes a ContinuationAdded link. Example: with a path count of 6,
            // frame index 4 is checked against entry 5.
            ParsedFrame stateMachineAncestor = FindStateMachineAncestor(stateMachineFrame);

            if (stateMachineAncestor != null)
            {
                int index = stateMachineAncestor.IndexOfInExecutionPath(frame);

                if (index == stateMachineAncestor.ExecutionPathCount - 2)
                {
                    ParsedFrame nextFrame = stateMachineAncestor.GetExecutionPathFrame(stateMachineAncestor.ExecutionPathCount - 1);

                    if (nextFrame.Action == FrameAction.AsyncCallbackScheduled && nextFrame.ContinuationTaskId == stateMachineAncestor.TaskInstanceId)
                    {
                        nextFrame.Action = FrameAction.AsyncCallbackContinuationAdded;
                        frame.ContinuationTaskId = nextFrame.TaskInstanceId;
                    }
                }
            }

            // Reached only if the frame was not converted above and still schedules a callback
            // back onto its own task.
            if (frame.Action == FrameAction.AsyncCallbackScheduled &&
                frame.TaskInstanceId == frame.ContinuationTaskId &&
                stateMachineFrame.Parent != null)
            {
                /* 
                 * The state machine MoveNext is on the top execution frame, however
                 * it may idle for a section before continuing. In such cases we then
                 * need to change the date from the state machine's continuation task
                 * to the next (sibling) AsyncCallbackScheduled task instance ID.
                 */

                int smIndex = stateMachineFrame.Parent.Children.IndexOf(stateMachineFrame);

                // The state machine must be next to last among its parent's children. Example: 4
                // children with the state machine at index 2, so index 3 is the only sibling after
                // it.
                if (stateMachineFrame.Parent.ChildCount == smIndex + 2)
                {
                    ParsedFrame afterFrame = stateMachineFrame.Parent.Children[smIndex + 1];

                    if (afterFrame.Action == FrameAction.AsyncCallbackScheduled)
                    {
                        frame.ContinuationTaskId = afterFrame.TaskInstanceId;
                        afterFrame.Action = FrameAction.AsyncCallbackContinuationAdded;
                    }
                }

            }
        }

        /// <summary>
        /// Starts at the frame's parent, so a frame that is itself a StateMachineEntry is never
        /// returned for itself; gives null once the root is passed.
        /// </summary>
        private static ParsedFrame FindStateMachineAncestor(ParsedFrame frame)
        {
            for (ParsedFrame node = frame.Parent; node != null; node = node.Parent)
            {
                if (node.Action == FrameAction.StateMachineEntry)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every child of the state machine's parent for an AsyncCallbackContinuationAdded
        /// with the state machine's task ID. The caller checks that the parent is non-null first.
        /// </summary>
        private static ParsedFrame FindSingleAssociatedContinuation(ParsedFrame stateMachineFrame)
        {
            ParsedFrame singleMatch = null;

            List<ParsedFrame> siblings = stateMachineFrame.Parent.Children;

            for (int a = 0; a < siblings.Count; a++)
            {
                ParsedFrame current = siblings[a];

                if (current.Action == FrameAction.AsyncCallbackContinuationAdded && current.TaskInstanceId == stateMachineFrame.TaskInstanceId)
                {
                    if (singleMatch != null)
                    {
                        throw new InvalidOperationException("Sequence contains more than one associated continuation.");
                    }

                    singleMatch = current;
                }
            }

            return singleMatch;
        }
    }
}
