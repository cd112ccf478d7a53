/*
 * Says whether a frame, under the ExecutionContextIdentified action this filter targets, carries
 * no context, meaning ExecutionContextId is zero; any nonzero ID gives false, and a null frame
 * throws ArgumentNullException.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters
{
    public class DefaultExecutionContextFilter : IActionSpecificLogicalFlowFilter
    {
        public FrameAction TargetAction => FrameAction.ExecutionContextIdentified;

        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            return frame.ExecutionContextId == 0;
        }
    }
}
