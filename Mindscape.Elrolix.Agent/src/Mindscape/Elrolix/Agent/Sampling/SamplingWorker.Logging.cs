using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Sampling;

public partial class SamplingWorker
{
    /// <summary>
    /// Every decision is logged at Debug. Accepted and dropped traces each have their own progress
    /// line with the running totals, written at most once every five seconds.
    /// </summary>
    private void LogSamplingDecision(DetailsBundle bundle, IDataSampler sampler, bool accepted)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Sampling {Decision} trace {TraceKey} ({TraceName}) with {Sampler}: {Reason}",
                accepted ? "accepted" : "dropped", bundle.Key, bundle.PrimaryTrace?.DisplayName,
                DescribeSampler(sampler), DescribeDecisionReason(sampler, accepted));
        }

        var gateOpen = accepted
            ? TryOpenProgressLogGate(ref _nextAcceptedProgressLogTimestamp)
            : TryOpenProgressLogGate(ref _nextDroppedProgressLogTimestamp);

        if (gateOpen)
        {
            _logger.LogInformation("Sampling progress: {Accepted} accepted, {Dropped} dropped; last {Decision} with {Sampler}: {Reason}",
                _acceptedForSampling, _droppedFromSampling, accepted ? "accepted" : "dropped",
                DescribeSampler(sampler), DescribeDecisionReason(sampler, accepted));
        }
    }
}
