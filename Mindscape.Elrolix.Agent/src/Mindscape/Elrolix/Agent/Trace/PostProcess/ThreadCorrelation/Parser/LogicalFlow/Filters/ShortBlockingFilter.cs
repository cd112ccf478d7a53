/*
 * For BlockingOnTaskCompletion frames, returns true when the call lasted less than
 * MinimumCallDuration; for example, 999 gives true and 1000 gives false.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class ShortBlockingFilter : IActionSpecificLogicalFlowFilter
    {
        public const int MinimumCallDuration = 1000;

        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.BlockingOnTaskCompletion;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            return frame.Call.Duration < MinimumCallDuration;
        }
    }
}
