namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class ContinueWithTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.AsyncContinuationContinueWith)
            {
                return frame;
            }

            if (frame.GetExecutionPathFrame(frame.ExecutionPathCount - 1).Action == FrameAction.EnqueueTaskToThreadPool)
            {
                // Check the structure from the bottom to the top to 
                // ensure that we have an Execution Context followed
                // by code execution followed by push continuation. This
                // will then be the continuation added. Note that this
                // is raw structural checking and should become redundant
                // once task and context IDs are dynamic and not fixed.

                ParsedFrame curframe = frame;
                ParsedFrame? cur = frame.Parent;

                if (cur != null)
                {
                    if (cur.Action == FrameAction.ExecutionContextIdentified)
                    {
                        curframe = cur;
                        cur = cur.Parent;
                    }

                    // cur is not checked for null after stepping past an
                    // ExecutionContextIdentified frame, so that frame needs to have a parent.
                    int curIndex = cur.Children.IndexOf(curframe);

                    for (int a = curIndex + 1; a < cur.ChildCount; a++)
                    {
                        ParsedFrame sibling = cur.Children[a];

                        if (sibling.Action == FrameAction.CodeExecution)
                        {
                            for (int b = 0; b < sibling.ExecutionPathCount; b++)
                            {
                                ParsedFrame execFrame = sibling.GetExecutionPathFrame(b);

                                if (execFrame.Action == FrameAction.PushContinuation)
                                {
                                    // Moves each PushContinuation found in a later CodeExecution
                                    // sibling under this frame, so the continuation stays with the
                                    // ContinueWith that registered it.
                                    execFrame.Parent.Children.Remove(execFrame);
                                    execFrame.Parent = frame;
                                    frame.Children.Add(execFrame);
                                }
                            }
                        }
                    }
                }
            }

            // If we're enqueued within a code execution frame
            // ensure the code execution frame has transitioned
            // and that we haven't erroneously matched.

            ParsedFrame continuation = null;

            if (frame.Parent != null && frame.Parent.ChildCount > 0)
            {
                int index = frame.Parent.Children.IndexOf(frame);

                if ((frame.Parent.ChildCount - 1) > index)
                {
                    continuation = frame.Parent.Children[index + 1];

                    if (continuation.Action != FrameAction.CompletesTask)
                    {
                        continuation = null;
                    }
                }
            }

            // If we're still not certain have another check.

            if (continuation == null)
            {
                // The search starts at 1 to skip this frame itself, and also skips wrapper and
                // push frames to reach the first meaningful frame in the path.
                for (int a = 1; a < frame.ExecutionPathCount; a++)
                {
                    ParsedFrame execFrame = frame.GetExecutionPathFrame(a);

                    if (execFrame.Action != FrameAction.TaskWrapper &&
                        execFrame.Action != FrameAction.PushContinuation &&
                        execFrame.Action != FrameAction.RunTaskWrapper)
                    {
                        continuation = execFrame;
                        break;
                    }
                }

                if (continuation != null && continuation.Action != FrameAction.CompletesTask)
                {
                    continuation = null;
                }
            }

            if (continuation != null)
            {
                // A completion that belongs either to this task or to its continuation means the
                // ContinueWith and the completion cancel each other out, so both are hidden.
                if (
                        continuation.TaskInstanceId == frame.TaskInstanceId ||
                        continuation.TaskInstanceId == frame.ContinuationTaskId)
                {
                    frame.Action = FrameAction.Ignore;
                    continuation.Action = FrameAction.Ignore;
                }
            }

            return frame;
        }
    }
}
