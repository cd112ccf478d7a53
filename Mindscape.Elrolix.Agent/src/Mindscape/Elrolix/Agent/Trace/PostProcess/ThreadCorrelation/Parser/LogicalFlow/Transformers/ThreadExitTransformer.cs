/*
 * Marks a ThreadExit frame Ignore when any child of its parent is AsyncCallbackScheduled. Frames
 * without a parent and frames with other actions pass through unchanged. The same frame is always
 * returned.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class ThreadExitTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.ThreadExit)
            {
                return frame;
            }

            if (frame.Parent == null)
            {
                return frame;
            }

            for (int a=0; a<frame.Parent.ChildCount; a++)
            {
                if (frame.Parent.Children[a].Action == FrameAction.AsyncCallbackScheduled)
                {
                    frame.Action = FrameAction.Ignore;
                    break;
                }
            }

            return frame;
        }
    }
}
