/*
 * Detects an await over several tasks. A GetAwaiter, AsyncCallbackScheduled or
 * AsyncContinuationContinueWith frame qualifies when at least two PushContinuation siblings
 * directly before it have this frame's task as their continuation; ExecutionContextIdentified
 * siblings between them are skipped. The frame then becomes GetMultiAwaiter and those push frames
 * become MultiAwaitCallbackScheduled. An AsyncCallbackScheduled sibling straight after it with the
 * same task is folded in, handing over its continuation ID and being removed.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class MultiAwaitTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.GetAwaiter &&
                frame.Action != FrameAction.AsyncCallbackScheduled &&
                frame.Action != FrameAction.AsyncContinuationContinueWith)
            {
                return frame;
            }

            if (frame.Parent == null)
            {
                return frame;
            }

            int siblingIndex = frame.Parent.Children.IndexOf(frame);

            if (siblingIndex > 0)
            {
                int count = 0;
                int index;

                // Walks backwards and stops at the first sibling that is neither a context frame
                // nor a matching push, or at -1 when it runs past the first child.
                for (index = siblingIndex - 1; index >= 0; index--)
                {
                    if (frame.Parent.Children[index].Action == FrameAction.ExecutionContextIdentified)
                    {
                        continue;
                    }

                    if (frame.Parent.Children[index].Action != FrameAction.PushContinuation || frame.Parent.Children[index].ContinuationTaskId != frame.TaskInstanceId)
                    {
                        break;
                    }

                    count++;
                }

                // Example: siblings [A, Push(c 7), Ctx, Push(c 7), frame task 7] with siblingIndex
                // 4. The walk stops at 0 with count 2, so positions 1 and 3 are relabelled and the
                // context frame at 2 keeps its action.
                if (index < (siblingIndex - 2) && count >= 2)
                {
                    frame.Action = FrameAction.GetMultiAwaiter;
                    index++;

                    for (; index < siblingIndex; index++)
                    {
                        if (frame.Parent.Children[index].Action != FrameAction.ExecutionContextIdentified)
                        {
                            frame.Parent.Children[index].Action = FrameAction.MultiAwaitCallbackScheduled;
                        }
                    }

                    if (frame.Parent.ChildCount > (siblingIndex + 1))
                    {
                        ParsedFrame next = frame.Parent.Children[siblingIndex + 1];

                        if (next.Action == FrameAction.AsyncCallbackScheduled)
                        {
                            if (next.TaskInstanceId == frame.TaskInstanceId)
                            {
                                frame.ContinuationTaskId = next.ContinuationTaskId;
                                frame.Parent.Children.RemoveAt(siblingIndex + 1);
                            }
                        }
                    }
                }
            }

            return frame;
        }
    }
}
