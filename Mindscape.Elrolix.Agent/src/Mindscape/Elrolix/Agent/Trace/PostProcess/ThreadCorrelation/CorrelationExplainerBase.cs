/*
 * Base for explainers: Explain maps a CorrelationExplainGroup to one of four abstract hooks.
 * Callers report through this single method, while each subclass decides how its messages are kept
 * or shown; GetExplaination is left for subclasses to define.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public abstract class CorrelationExplainerBase : ICorrelationExplainer
{
    public abstract void ExplainSolveStarted(long attemptId, string details);
    public abstract void ExplainExecutionStep(long attemptId, string details);
    public abstract void ExplainSolutionFound(long attemptId, string details);
    public abstract void ExplainSolveFailed(long attemptId, string details);
    public abstract List<string> GetExplaination(long attemptId);

    public void Explain(long attemptId, CorrelationExplainGroup group, string details)
    {
        switch (group)
        {
            case CorrelationExplainGroup.SolveStarted:
                ExplainSolveStarted(attemptId, details);
                break;
            case CorrelationExplainGroup.ExecutionStep:
                ExplainExecutionStep(attemptId, details);
                break;
            case CorrelationExplainGroup.SolutionFound:
                ExplainSolutionFound(attemptId, details);
                break;
            case CorrelationExplainGroup.SolveFailed:
                ExplainSolveFailed(attemptId, details);
                break;
            default:
                // Any group other than the four handled here throws NotSupportedException instead
                // of being dropped without notice.
                throw new NotSupportedException($"{group} is not supported");
        }
    }
}
