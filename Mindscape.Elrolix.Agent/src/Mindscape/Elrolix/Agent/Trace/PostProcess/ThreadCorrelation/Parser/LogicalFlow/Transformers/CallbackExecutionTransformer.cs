/*
 * For CallbackExecution frames that have a parent, in traces whose runtime major version is 6 or
 * higher, this makes two changes. A frame sitting right after a CodeExecution root ending in
 * StateMachineBox`1::MoveNext is relabelled StateMachineExecutionStage. A trailing chain of
 * scheduled callbacks that leads back to the frame's own task is stripped from its children. When
 * RuntimeDetails is null the version test is false, and the frame comes back unchanged.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class CallbackExecutionTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.CallbackExecution)
            {
                return frame;
            }

            if (frame.Parent == null)
            {
                return frame;
            }

            /*
             * If the executed task has a continuation (callback) to be executed
             * after its completion. Going further, if the current execution frame
             * is misrepresenting the callback being called within the await, we
             * need to just remove the AsyncCallbackScheduled.
             */
            if (frame.OwningTrace.RuntimeDetails?.RuntimeVersion.Major >= 6)
            {
                ParsedFrame root = frame.GetRoot();
                int index = root.IndexOfInExecutionPath(frame);

                // Index 1 is the second entry of the root's execution path.
                if (index == 1 &&
                    root.Action == FrameAction.CodeExecution &&
                    root.MethodInfo.FullName.EndsWith("StateMachineBox`1::MoveNext"))
                {
                    frame.Action = FrameAction.StateMachineExecutionStage;
                }

                if (frame.ChildCount > 0)
                {
                    // The chain starts at the last AsyncCallbackScheduled child and grows through
                    // each directly following AsyncCallbackContinuationAdded, carrying that link's
                    // continuation ID. Example: children [X, Scheduled(cont 5), Added(cont 8),
                    // Added(cont 11), Y] give index2 1, endRemovalIndex 3 and continuationTaskId
                    // 11.
                    ParsedFrame? asyncCallback = frame.Children.LastOrDefault(c => c.Action == FrameAction.AsyncCallbackScheduled);

                    if (asyncCallback != null)
                    {
                        int index2 = frame.Children.IndexOf(asyncCallback);
                        long continuationTaskId = asyncCallback.ContinuationTaskId;
                        int endRemovalIndex = index2;

                        for (int a=index2+1; a < frame.ChildCount; a++)
                        {
                            if (frame.Children[a].Action != FrameAction.AsyncCallbackContinuationAdded)
                            {
                                break;
                            }

                            continuationTaskId = frame.Children[a].ContinuationTaskId;
                            endRemovalIndex++;
                        }

                        // In the example, a frame with task 11 loses children 1 to 3, leaving [X,
                        // Y].
                        if (continuationTaskId == frame.TaskInstanceId)
                        {
                            for (int b = index2; b <= endRemovalIndex; b++)
                            {
                                // The same index is removed each pass because the list shifts
                                // left; the loop runs endRemovalIndex - index2 + 1 times.
                                frame.Children.RemoveAt(index2);
                            }
                        }
                    }
                }
            }

            return frame;
        }
    }
}
