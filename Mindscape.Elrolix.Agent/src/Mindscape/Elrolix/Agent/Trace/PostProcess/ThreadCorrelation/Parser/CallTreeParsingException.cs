/*
 * Signals that a trace's calls could not be assembled into a call tree.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

public sealed class CallTreeParsingException : Exception
{
    public CallTreeParsingException(string message)
        : base(message)
    {
    }
}
