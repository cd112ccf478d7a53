using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    /// <summary>
    /// Contextualises a <see cref="ILogicalFlowFilter.Filter(ParsedFrame, LogicalFlowFilterContext)"></see> execution
    /// with information gathered from other execution frames.
    /// </summary>
    public class LogicalFlowFilterContext {

        /// <summary>
        /// The sets of actions which have been identified inside the call tree, useful for precalculating
        /// information gathereed about the frame(s) in question.
        /// </summary>
        public Dictionary<FrameAction, List<ParsedFrame>> ActionSets { get; set; }

        /// <summary>
        /// Prepared results of all frames with the <see cref="FrameAction.AwaitingTaskCompletion"></see> action.
        /// </summary>
        internal List<ParsedFrame> AwaitingTaskCompletions { get; set; }

        /// <summary>
        /// Both sets stay null until assigned. Filters fall back to ActionSets when
        /// AwaitingTaskCompletions is null.
        /// </summary>
        public LogicalFlowFilterContext() {
        }
    }
}
