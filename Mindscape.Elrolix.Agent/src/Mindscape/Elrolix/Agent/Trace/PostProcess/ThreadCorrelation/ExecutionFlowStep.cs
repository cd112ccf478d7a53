/*
 * Wraps one parsed frame as a node in an execution flow tree, with child steps kept in Branch.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public class ExecutionFlowStep
    {
        public ExecutionFlowStep(ParsedFrame frame)
        {
            Frame = frame;
            Branch = new List<ExecutionFlowStep>();
        }

        /// <summary>
        /// Falls back to 0 when there is no frame, so steps without a frame sort or compare as the
        /// earliest time.
        /// </summary>
        public long Timestamp => Frame?.Timestamp ?? 0;

        public ParsedFrame Frame { get; }

        public List<ExecutionFlowStep> Branch { get; }

        public override string ToString()
        {
            return Frame.ToString();
        }
    }
}
