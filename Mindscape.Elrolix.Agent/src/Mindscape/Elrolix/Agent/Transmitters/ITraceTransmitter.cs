/*
 * Declares one operation that sends a trace bundle and returns a bool.
 */
using Mindscape.Elrolix.APM.Messages;

namespace Mindscape.Elrolix.Agent.Transmitters
{
    public interface ITraceTransmitter
    {
        bool Send(TraceBundle bundle);
    }
}
