/*
 * For frames labelled Ignore, returns the frame's Identified flag as it stands and alters nothing.
 * A null frame throws.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class IgnoredFramesFilter : IActionSpecificLogicalFlowFilter {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.Ignore;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context) {
            if (frame == null) {
                throw new ArgumentNullException("frame");
            }
            return frame.Identified;
        }
    }
}
