/*
 * Solves an execution flow from an origin fragment and candidate branch fragments, logging its
 * steps through the explainer.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public interface IExecutionFlowSolver
    {
        ExecutionFlowSolverResult Solve(
            CorrelationFragment origin,
            List<CorrelationFragment> branches,
            ICorrelationExplainer explainer);

        /// <summary>
        /// Adds a set of ignored task ids.
        /// </summary>
        ExecutionFlowSolverResult Solve(
            CorrelationFragment origin,
            List<CorrelationFragment> branches,
            HashSet<long> ignoredTaskIds,
            ICorrelationExplainer explainer);
    }
}
