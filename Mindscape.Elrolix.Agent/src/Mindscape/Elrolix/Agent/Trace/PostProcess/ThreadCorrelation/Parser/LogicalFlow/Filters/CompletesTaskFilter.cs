using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters
{
    /// <summary>
    /// Filters Task Completion calls and updated the Task ID with wrapped tasks.
    /// </summary>
    public class CompletesTaskFilter : IActionSpecificLogicalFlowFilter
    {
        public FrameAction TargetAction => FrameAction.CompletesTask;

        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            // Frames at the top level, or with no method info on the parent, are kept unchanged.
            if (frame.Parent == null || frame.Parent.MethodInfo == null)
            {
                return false;
            }

            // Inside ExecuteWithThreadLocal, a completion whose instance differs from the running
            // task is assigned the running task's ID.
            if (frame.Parent.CallType == ProfiledCallType.Method &&
                frame.Parent.MethodInfo.FullName == "System.Threading.Tasks.Task::ExecuteWithThreadLocal" &&
                frame.Parent.MethodCall.InstanceId != frame.MethodCall.InstanceId)
            {
                /*
                 * We can check against the parent ID rather
                 * than expecting the frame to be a static
                 * completion call as for tasks that are cloned
                 * from or otherwise extend other tasks, the original
                 * will be completed with an instance call so we
                 * need to take that into consideration when loading
                 * the task completion offsets.
                 */

                frame.TaskInstanceId = (long)frame.Parent.MethodCall.InstanceId;
            }

            // This filter always returns false, so the frame is never filtered out. It runs only
            // for the ID rewrite.
            return false;
        }
    }
}
