/*
 * Records explanation details per attempt id and group, and returns the gathered lines for an
 * attempt.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public interface ICorrelationExplainer
    {
        void Explain(
            long attemptId,
            CorrelationExplainGroup group,
            string details);

        List<string> GetExplaination(long attemptId);
    }
}
