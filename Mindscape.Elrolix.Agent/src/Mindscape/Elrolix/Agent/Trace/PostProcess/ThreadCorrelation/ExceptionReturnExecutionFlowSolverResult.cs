using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

/// <summary>
/// Specific type of a result from an execution flow solver that encountered an exception during
/// processing.
/// </summary>
public class ExceptionReturnExecutionFlowSolverResult : ExecutionFlowSolverResult
{
    /// <summary>
    /// Always passes false to the base constructor, so this result is recorded as unsuccessful and
    /// carries the exception that was raised.
    /// </summary>
    public ExceptionReturnExecutionFlowSolverResult(long attemptId, List<ExecutionFlowStep> flow, Exception ex) : base(attemptId, flow, false)
    {
        Exception = ex;
    }

    public Exception Exception { get; }
}
