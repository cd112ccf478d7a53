/*
 * For StateMachineExecutionStage frames, records when the stage ended. It then collapses a single
 * CallbackExecution child that runs the same task and ends by completing that task. The callback's
 * children, except its final CompletesTask frame, plus that frame's own children, are lifted into
 * the stage frame and re-parented. The stage also takes the callback's execution context id.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class DetectExecutionStagesRunningToCompletionFilter : IActionSpecificLogicalFlowFilter {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.StateMachineExecutionStage;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            if (frame.ExecutionStage != null)
            {
                // The end time is the frame's timestamp plus the call's duration; for example, 500
                // and 120 give 620.
                frame.ExecutionStage.EndedAt = frame.Timestamp + frame.Call.Duration;
            }

            // Requires exactly one child that itself has children, which keeps the last-child
            // index below valid.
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
                    frame.ExecutionContextId = stateMachineStage.ExecutionContextId;
                    frame.Children.Remove(stateMachineStage);
                    // Stops one short of the end so the CompletesTask frame itself is dropped,
                    // while its children are added by the next loop.
                    for (int i = 0; i < stateMachineStage.ChildCount - 1; i++)
                    {
                        ParsedFrame child = stateMachineStage.Children[i];
                        frame.Children.Add(child);
                        child.Parent = frame;
                    }
                    for (int i = 0; i < lastFrame.ChildCount; i++)
                    {
                        ParsedFrame child = lastFrame.Children[i];
                        frame.Children.Add(child);
                        child.Parent = frame;
                    }
                }
            }

            return false;
        }
    }
}
