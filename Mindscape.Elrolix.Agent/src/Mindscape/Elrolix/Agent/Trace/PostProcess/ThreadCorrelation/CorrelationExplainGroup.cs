/*
 * Categories for explanation entries logged while solving a correlation.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public enum CorrelationExplainGroup
    {
        Unknown,
        SolveStarted,
        ExecutionStep,
        SolutionFound,
        SolveFailed
    }
}
