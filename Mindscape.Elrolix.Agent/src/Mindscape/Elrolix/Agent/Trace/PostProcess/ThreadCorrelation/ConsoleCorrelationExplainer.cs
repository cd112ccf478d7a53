/*
 * Writes each solve explanation straight to the console, prefixed with its attempt id, with blank
 * lines framing the begin, success and failure messages. Nothing is stored, so GetExplaination
 * always throws NotSupportedException.
 */
using System.Collections.Generic;
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class ConsoleCorrelationExplainer : CorrelationExplainerBase
{
    public override void ExplainSolveStarted(long attemptId, string details)
    {
        // The blank line before BEGIN and the one after SOLVED or FAILED separate successive
        // attempts in the output.
        Console.WriteLine();
        Console.WriteLine($"{attemptId}> BEGIN SOLVE: {details}");
    }

    public override void ExplainExecutionStep(long attemptId, string details)
    {
        Console.WriteLine($"{attemptId}> EXECUTION-STEP: {details}");
    }

    public override void ExplainSolutionFound(long attemptId, string details)
    {
        Console.WriteLine($"{attemptId}> SOLVED: {details}");
        Console.WriteLine();
    }

    public override void ExplainSolveFailed(long attemptId, string details)
    {
        Console.WriteLine($"{attemptId}> FAILED: {details}");
        Console.WriteLine();
    }

    public override List<string> GetExplaination(long attemptId)
    {
        throw new NotSupportedException("Explanations are written to the console and not retained");
    }
}
