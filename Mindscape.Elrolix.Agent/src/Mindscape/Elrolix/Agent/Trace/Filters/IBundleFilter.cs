/*
 * Contract for a named filter that accepts or rejects a whole details bundle.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public interface IBundleFilter
    {
        string Name { get; }

        bool SaveDebugOutputOnFailure { get; }

        IFilterResult Accept(DetailsBundle bundle);
    }
}
