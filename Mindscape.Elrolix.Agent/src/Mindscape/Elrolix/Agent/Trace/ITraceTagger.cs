/*
 * Applies tags to a single trace's details.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace
{
    public interface ITraceTagger
    {
        void TagTrace(ITraceDetails trace);
    }
}
