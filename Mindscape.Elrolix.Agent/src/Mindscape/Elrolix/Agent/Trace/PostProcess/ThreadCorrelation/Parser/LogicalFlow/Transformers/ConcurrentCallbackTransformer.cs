/*
 * Turns a CompletesTask frame into CompletesConcurrentTask when its leading children include at
 * least two EnqueueTaskToThreadPool frames in a row, and relabels only that leading run
 * ConcurrentTaskCallback. Example: children [Enqueue, Enqueue, Other, Enqueue] give a count of 2,
 * so the first two are relabelled and the last stays an enqueue. A single leading enqueue leaves
 * everything as it is.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class ConcurrentCallbackTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.CompletesTask)
            {
                return frame;
            }

            if (frame.ChildCount > 1)
            {
                int count = 0;

                for (; count < frame.ChildCount; count++)
                {
                    if (frame.Children[count].Action != FrameAction.EnqueueTaskToThreadPool)
                    {
                        break;
                    }
                }

                if (count > 1)
                {
                    frame.Action = FrameAction.CompletesConcurrentTask;

                    for (int a = 0; a < count; a++)
                    {
                        frame.Children[a].Action = FrameAction.ConcurrentTaskCallback;
                    }
                }
            }

            return frame;
        }
    }
}
