/*
 * Fails a bundle from a transaction-type process whose primary trace is not marked as in a
 * transaction. Every other bundle succeeds.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class PartialTraceFilter : IBundleFilter
{
    public string Name => "Partial traces filter";

    public bool SaveDebugOutputOnFailure => false;

    public IFilterResult Accept(DetailsBundle bundle)
    {
        if (bundle.ProcessType == ProcessType.Transaction && !bundle.PrimaryTrace.InTransaction)
        {
            return new FilterFailureResult($"Non transactional trace received in transactional process: {bundle.ProcessType}");
        }

        return new FilterSuccessResult();
    }
}
