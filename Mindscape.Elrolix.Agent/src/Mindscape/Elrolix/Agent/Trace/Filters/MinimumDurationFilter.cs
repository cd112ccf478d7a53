/*
 * Fails synchronous traces whose duration, converted to microseconds, falls below a threshold.
 * Transactional bundles and bundles from background processes pass without any trace being looked
 * at.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class MinimumDurationFilter : TraceFilterBase, IBundleFilter
{
    private readonly long _threshold;

    public MinimumDurationFilter(long threshold)
    {
        _threshold = threshold;
    }

    public string Name => "Minimum Duration";

    public override IFilterResult Accept(DetailsBundle bundle)
    {
        // These two early successes skip the base class entirely, so neither the primary trace
        // check nor the thread trace pruning runs for such bundles.
        if (bundle.IsTransactional)
        {
            return new FilterSuccessResult();
        }

        if (bundle.ProcessType == ProcessType.Background)
        {
            return new FilterSuccessResult();
        }

        return base.Accept(bundle);
    }

    public override IFilterResult Accept(ITraceDetails trace)
    {
        // Asynchronous traces always pass, including thread traces, which are then kept.
        if (trace.ThreadType == TraceThreadType.Asynchronous)
        {
            return null;
        }

        // A zero or negative trace duration falls back to the entry point's duration before
        // conversion.
        var duration = trace.Duration > 0 ? trace.Duration : trace.EntryPoint.Duration;
        var durationMicros = TimeUtils.ConvertToMicroseconds(duration);

        return durationMicros < _threshold
            ? new FilterFailureResult($"Duration {durationMicros} micros is below threshold {_threshold} micros")
            : null;
    }
}
