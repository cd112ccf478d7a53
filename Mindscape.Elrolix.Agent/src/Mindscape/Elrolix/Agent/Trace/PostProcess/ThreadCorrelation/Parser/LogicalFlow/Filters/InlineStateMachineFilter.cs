/*
 * For StateMachineEntry frames whose state machine is still marked inlined, sets the related
 * GetAwaiter siblings and the childless CompletesTask frames to Ignore, then returns true. A frame
 * without a state machine throws.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters
{
    public class InlineStateMachineFilter : IActionSpecificLogicalFlowFilter
    {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.StateMachineEntry;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null) {
                throw new ArgumentNullException("frame");
            }
            if (frame.StateMachine == null) {
                throw new InvalidOperationException("StateMachine cannot be null");
            }
            if (!frame.StateMachine.Inlined) {
                return false;
            }
            // A non-system state machine with a task id qualifies only when some ancestor is also
            // a StateMachineEntry. Without one, it returns false before changing anything.
            if (!frame.StateMachine.IsSystem && frame.TaskInstanceId != 0) {
                ParsedFrame parent = frame.Parent;
                while (parent != null) {
                    if (parent.Action == FrameAction.StateMachineEntry) {
                        break;
                    }
                    parent = parent.Parent;
                }
                if (parent == null) {
                    return false;
                }
            }
            if (frame.Parent != null) {
                foreach (ParsedFrame child in frame.Parent.Children)
                {
                    // Only siblings awaiting this frame's own task are hidden.
                    if (child.Action == FrameAction.GetAwaiter && child.TaskInstanceId == frame.TaskInstanceId)
                    {
                        child.Action = FrameAction.Ignore;
                    }
                }
            }
            // Covers every frame in this frame's execution path; completions that have children
            // are kept.
            for (int i = 0; i < frame.ExecutionPathCount; i++)
            {
                ParsedFrame frameInPath = frame.GetExecutionPathFrame(i);
                if (frameInPath.Action == FrameAction.CompletesTask && frameInPath.ChildCount == 0)
                {
                    frameInPath.Action = FrameAction.Ignore;
                }
            }
            return true;
        }
    }
}
