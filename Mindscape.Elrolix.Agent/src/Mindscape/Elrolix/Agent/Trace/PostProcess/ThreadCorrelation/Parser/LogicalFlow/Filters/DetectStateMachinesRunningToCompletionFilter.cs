/*
 * For StateMachineEntry frames, looks for a single CallbackExecution child on the same task whose
 * last child is a CompletesTask on that task. In that case it relabels the frame as executed to
 * completion and replaces its children with the callback's children, minus that last frame. Unlike
 * the execution-stage filter, the children of the CompletesTask frame are not kept.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class DetectStateMachinesRunningToCompletionFilter : IActionSpecificLogicalFlowFilter {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.StateMachineEntry;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }

            if (frame.ChildCount == 1 && frame.Children[0].ChildCount > 0)
            {
                ParsedFrame stateMachineStage = frame.Children[0];
                ParsedFrame lastFrame = stateMachineStage.Children[stateMachineStage.ChildCount - 1];
                if (stateMachineStage.Action == FrameAction.CallbackExecution &&
                    stateMachineStage.TaskInstanceId == frame.TaskInstanceId &&
                    lastFrame.Action == FrameAction.CompletesTask &&
                    lastFrame.TaskInstanceId == frame.TaskInstanceId)
                {
                    frame.Action = FrameAction.StateMachineExecutedToCompletion;
                    // Clearing removes the CallbackExecution child before its own children are
                    // moved up.
                    frame.Children.Clear();
                    for (int i = 0; i < stateMachineStage.ChildCount - 1; i++)
                    {
                        ParsedFrame child = stateMachineStage.Children[i];
                        frame.Children.Add(child);
                        child.Parent = frame;
                    }
                }
            }
            return false;
        }
    }
}
