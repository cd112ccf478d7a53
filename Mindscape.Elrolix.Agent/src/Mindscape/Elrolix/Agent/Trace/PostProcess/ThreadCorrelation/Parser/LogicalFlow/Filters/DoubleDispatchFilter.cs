/*
 * Returns true for a frame whose only child repeats the same kind of step, and false otherwise. It
 * changes nothing.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class DoubleDispatchFilter : ILogicalFlowFilter {
        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            // Five pairings qualify. An execution stage over an execution stage. Awaiting over
            // awaiting, scheduled or continuation-added. Set-result over set-result or
            // completes-task. Completes-task over completes-task on the same task. Callback over
            // callback on the same task. A frame with two or more children never matches.
            if (
                    (frame.Action == FrameAction.StateMachineExecutionStage && frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.StateMachineExecutionStage) ||
                    (frame.Action == FrameAction.AwaitingTaskCompletion && frame.ChildCount == 1 && (frame.Children[0].Action == FrameAction.AwaitingTaskCompletion || frame.Children[0].Action == FrameAction.AsyncCallbackScheduled || frame.Children[0].Action == FrameAction.AsyncCallbackContinuationAdded)) ||
                    (frame.Action == FrameAction.SetTaskResult && frame.ChildCount == 1 && (frame.Children[0].Action == FrameAction.SetTaskResult || frame.Children[0].Action == FrameAction.CompletesTask)) ||
                    (frame.Action == FrameAction.CompletesTask && frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.CompletesTask && frame.TaskInstanceId == frame.Children[0].TaskInstanceId) ||
                    (frame.Action == FrameAction.CallbackExecution && frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.CallbackExecution && frame.Children[0].TaskInstanceId == frame.TaskInstanceId)
                )
            {
                return true;
            }

            return false;
        }
    }
}
