/*
 * Among a frame's ExecutionContextIdentified children with a non-zero id, keeps only the last
 * child for each distinct id and removes the earlier ones. Other children are untouched, and the
 * result is always false.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters {
    public class ReduceToDistinctExecutionContextsFilter : ILogicalFlowFilter {
        /// <inheritdoc/>
        public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            var branches = new Dictionary<long, List<ParsedFrame>>();
            var branchesIds = new List<ParsedFrame>();
            List<ParsedFrame> children = frame.Children;
            for (int i = 0; i < children.Count; i++) {
                long executionContextId = children[i].ExecutionContextId;
                // A zero id counts as unset, so such frames stay in place.
                if (children[i].Action == FrameAction.ExecutionContextIdentified && executionContextId != 0) {
                    if (!branches.ContainsKey(executionContextId)) {
                        branches.Add(executionContextId, new List<ParsedFrame>());
                    }
                    branchesIds.Add(children[i]);
                    branches[executionContextId].Add(children[i]);
                }
            }
            if (branches.Count == 0) {
                return false;
            }
            var lastFrames = new List<ParsedFrame>();
            // Example: children with ids 5, 9 and 5, in that order, keep the second 5 and the 9,
            // and remove the first 5.
            foreach (var branch in branches) {
                lastFrames.Add(branch.Value[branch.Value.Count - 1]);
            }
            foreach (ParsedFrame identifiedFrame in branchesIds) {
                if (!lastFrames.Contains(identifiedFrame)) {
                    frame.Children.Remove(identifiedFrame);
                }
            }
            return false;
        }
    }
}
