/*
 * Defines a sealed exception type that carries a message and wraps the exception that caused it.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public sealed class AsyncCorrelationException : Exception
    {
        public AsyncCorrelationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
