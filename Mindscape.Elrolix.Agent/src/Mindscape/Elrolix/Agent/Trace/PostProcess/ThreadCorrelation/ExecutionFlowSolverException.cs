/*
 * Defines the exception type for execution flow solving, with the three usual constructors, each
 * passing its message and inner exception straight to the base class.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public class ExecutionFlowSolverException : Exception
    {
        public ExecutionFlowSolverException() : base()
        {
        }

        public ExecutionFlowSolverException(string message) : base(message)
        {
        }

        public ExecutionFlowSolverException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
