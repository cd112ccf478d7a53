/*
 * Exception type with only the standard constructors: none, a message, a message with inner
 * exception, and the serialization one. Each passes its arguments straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class ExecutionFlowWriterException : Exception
{
    public ExecutionFlowWriterException()
    {
    }

    public ExecutionFlowWriterException(string message) : base(message)
    {
    }

    public ExecutionFlowWriterException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected ExecutionFlowWriterException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
