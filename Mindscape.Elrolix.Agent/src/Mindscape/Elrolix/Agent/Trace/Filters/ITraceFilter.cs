/*
 * Same shape as the bundle filter, but checks a single trace's details.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public interface ITraceFilter
    {
        string Name { get; }

        bool SaveDebugOutputOnFailure { get; }

        IFilterResult Accept(ITraceDetails trace);
    }
}
