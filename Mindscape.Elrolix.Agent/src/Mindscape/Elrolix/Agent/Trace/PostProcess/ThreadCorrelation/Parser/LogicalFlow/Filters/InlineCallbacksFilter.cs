using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    /// <summary>
    /// For CallbackExecution frames, returns true only when TaskInstanceId is zero; for example, 0
    /// gives true and 15 gives false. The frame is not changed.
    /// </summary>
    public class InlineCallbacksFilter : IActionSpecificLogicalFlowFilter
    {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.CallbackExecution;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null) {
                throw new ArgumentNullException("frame");
            }
            if (frame.TaskInstanceId != 0) {
                return frame.TaskInstanceId == 0;
            }
            return true;
        }
    }
}
