/*
 * Keeps solve explanations in memory as one list of messages per attempt id, each message prefixed
 * with a label for its group.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class CorrelationExplainer : CorrelationExplainerBase
{
    /// <summary>
    /// A list is created for an attempt id by EnsureAttemptInitialized the first time any method
    /// uses that id.
    /// </summary>
    private Dictionary<long, List<string>> _messages = new Dictionary<long, List<string>>();

    private void EnsureAttemptInitialized(long attemptId)
    {
        if (!_messages.ContainsKey(attemptId))
        {
            _messages.Add(attemptId, new List<string>());
        }
    }

    public override void ExplainSolveStarted(long attemptId, string details)
    {
        EnsureAttemptInitialized(attemptId);
        _messages[attemptId].Add("BEGIN SOLVE: " + details);
    }

    public override void ExplainExecutionStep(long attemptId, string details)
    {
        EnsureAttemptInitialized(attemptId);
        _messages[attemptId].Add("EXECUTION-STEP: " + details);
    }

    public override void ExplainSolutionFound(long attemptId, string details)
    {
        EnsureAttemptInitialized(attemptId);
        _messages[attemptId].Add("SOLVED: " + details);
    }

    public override void ExplainSolveFailed(long attemptId, string details)
    {
        EnsureAttemptInitialized(attemptId);
        _messages[attemptId].Add("FAILED: " + details);
    }

    /// <summary>
    /// Returns the stored list itself, so messages added later for that attempt appear in it. An
    /// unknown attempt id gets a new empty list, which is kept.
    /// </summary>
    public override List<string> GetExplaination(long attemptId)
    {
        EnsureAttemptInitialized(attemptId);
        return _messages[attemptId];
    }
}
