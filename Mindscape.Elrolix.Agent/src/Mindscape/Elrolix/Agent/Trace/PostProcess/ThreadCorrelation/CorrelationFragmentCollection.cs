/*
 * Holds a DetailsBundle together with an initially empty list, filled by callers, of the
 * CorrelationFragment objects derived from it.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class CorrelationFragmentCollection
{
    public CorrelationFragmentCollection(DetailsBundle bundle)
    {
        Bundle = bundle;
        Fragments = new List<CorrelationFragment>();
    }

    public DetailsBundle Bundle { get; }

    public List<CorrelationFragment> Fragments { get; }
}
