/*
 * Terminates a trace with an overflow-error reason when the time from its Timestamp to the date
 * provider's current UTC time exceeds a configured number of minutes.
 */
using Elrolix.Common.Primitive.DateProvider;
using Mindscape.Elrolix.APM.Messages.Binary;
using System;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class MaximumTraceDurationFilter : TraceFilterBase, ITraceFilter
{
    private readonly IDateProvider _dateProvider;
    private readonly TimeSpan _maximumTraceDuration;

    public MaximumTraceDurationFilter(int maximumTraceDurationMinutes, IDateProvider dateProvider)
    {
        _dateProvider = dateProvider;
        _maximumTraceDuration = TimeSpan.FromMinutes(maximumTraceDurationMinutes);
    }

    public string Name => "Maximum Trace Duration";

    public override IFilterResult Accept(ITraceDetails trace)
    {
        // Measures age from the trace's start timestamp to now rather than using its Duration. A
        // trace that started 31 minutes ago therefore fails a 30-minute limit whatever its
        // recorded duration.
        var traceAge = _dateProvider.UtcNow - trace.Timestamp;

        if (traceAge > _maximumTraceDuration)
        {
            return new FilterTerminationResult($"Trace duration is over {_maximumTraceDuration.TotalMinutes} minutes: {traceAge.TotalMinutes}", TerminationReason.OverflowError);
        }

        return null;
    }
}
