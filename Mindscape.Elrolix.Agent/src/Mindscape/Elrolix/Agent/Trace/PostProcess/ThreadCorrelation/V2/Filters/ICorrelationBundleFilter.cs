/*
 * Boolean filter over a details bundle for thread correlation.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public interface ICorrelationBundleFilter
    {
        bool Filter(DetailsBundle bundle);
    }
}
