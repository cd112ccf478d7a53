/*
 * Parses a details bundle into a collection of correlation fragments.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public interface ICorrelationFragmentParser
    {
        CorrelationFragmentCollection Parse(DetailsBundle bundle);
    }
}
