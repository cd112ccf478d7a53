/*
 * For frames labelled EnqueueTaskToThreadPool, borrows an execution context id and a continuation
 * task id from later siblings under the same parent. A root frame is left unchanged, and the
 * result is always false.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class EnqueueTaskToThreadPoolFilter : IActionSpecificLogicalFlowFilter {
        /// <inheritdoc/>
        public FrameAction TargetAction => FrameAction.EnqueueTaskToThreadPool;

        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context) {
            if (frame == null) {
                throw new ArgumentNullException("frame");
            }
            if (frame.Parent == null) {
                return false;
            }
            ParsedFrame executionContextFrame = null;
            ParsedFrame continuationFrame = null;
            for (int i = 0; i < frame.Parent.ChildCount; i++) {
                ParsedFrame sibling = frame.Parent.Children[i];
                // Only siblings with a higher CallId are considered, so frames issued before the
                // enqueue are skipped. For each kind the first match wins, and the scan stops once
                // both kinds are found.
                if (sibling.CallId <= frame.CallId) {
                    continue;
                }
                if (executionContextFrame == null && sibling.Action == FrameAction.ExecutionContextIdentified) {
                    executionContextFrame = sibling;
                }
                if (continuationFrame == null && sibling.Action == FrameAction.PushContinuation) {
                    continuationFrame = sibling;
                }
                if (executionContextFrame != null && continuationFrame != null) {
                    break;
                }
            }
            if (executionContextFrame != null) {
                frame.ExecutionContextId = executionContextFrame.ExecutionContextId;
            }
            if (continuationFrame != null) {
                frame.ContinuationTaskId = continuationFrame.TaskInstanceId;
                // The PushContinuation sibling is detached once its task id has been copied, so it
                // no longer appears in the tree.
                frame.Parent.Children.Remove(continuationFrame);
                continuationFrame.Parent = null;
            }
            return false;
        }
    }
}
