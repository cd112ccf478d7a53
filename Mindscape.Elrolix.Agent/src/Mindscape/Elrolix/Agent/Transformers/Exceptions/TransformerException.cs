/*
 * Serializable exception with only the standard constructors, each passing its arguments to
 * Exception. The protected one rebuilds an instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Mindscape.Elrolix.Agent.Transformers.Exceptions;

[Serializable]
public class TransformerException : Exception
{
    public TransformerException()
    {
    }

    public TransformerException(string message) : base(message)
    {
    }

    public TransformerException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected TransformerException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
