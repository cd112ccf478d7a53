/*
 * For SetTaskResult frames, returns true exactly when the frame has no children. The frame itself
 * is not changed.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters
{
    public class SynchronousTaskCompletionFilter : IActionSpecificLogicalFlowFilter {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.SetTaskResult;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context) {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            return frame.ChildCount == 0;
        }
    }
}
