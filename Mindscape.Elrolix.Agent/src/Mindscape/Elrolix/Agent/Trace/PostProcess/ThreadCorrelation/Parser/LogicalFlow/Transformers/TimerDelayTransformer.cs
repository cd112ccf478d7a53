namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class TimerDelayTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.TimerDelay)
            {
                return frame;
            }

            /*
             * Set the Timer Task ID on any ancestral Task::Delay methods
             * so that when the Task::Delay calls make it back to the logical
             * flow parser we can know it was started by us and where.
             */
            IEnumerable<ParsedFrame> ancestors = frame.GetAncestors();

            // Only the unbroken run of Task::Delay code frames right above the timer is tagged.
            // The first ancestor of any other kind stops the walk.
            foreach (ParsedFrame item in ancestors)
            {
                if (item.Action != FrameAction.CodeExecution)
                {
                    break;
                }

                if (item.MethodInfo.FullName != "System.Threading.Tasks.Task::Delay")
                {
                    break;
                }

                item.TaskInstanceId = frame.TaskInstanceId;
            }

            return frame;
        }
    }
}
