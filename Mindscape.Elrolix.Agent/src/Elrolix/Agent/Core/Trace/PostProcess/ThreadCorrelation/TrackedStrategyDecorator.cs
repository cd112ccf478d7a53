/*
 * Wraps a thread correlation strategy and forwards every call to it unchanged. It also records
 * when Process last finished, so IsStale can report whether the strategy has sat unused for at
 * least the configured number of minutes.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Common.Primitive.DateProvider;

namespace Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;

/// <summary>
/// Decorator that tracks the last processing time of a strategy for staleness detection.
/// </summary>
internal class TrackedStrategyDecorator : IThreadCorrelationStrategy
{
    private readonly IThreadCorrelationStrategy _strategy;
    private readonly IDateProvider _dateProvider;
    private readonly int _staleThresholdMinutes;
    /// <summary>
    /// This holds default(DateTime) until the first Process call, so a fresh decorator reports
    /// stale at once.
    /// </summary>
    private DateTime _lastProcessTimeUtc;

    public TrackedStrategyDecorator(
        IThreadCorrelationStrategy strategy,
        IDateProvider dateProvider,
        int staleThresholdMinutes)
    {
        _strategy = strategy;
        _dateProvider = dateProvider;
        _staleThresholdMinutes = staleThresholdMinutes;
    }

    public bool IsStale()
    {
        var elapsed = (_dateProvider.UtcNow - _lastProcessTimeUtc).TotalMinutes;
        // The comparison is inclusive. With a threshold of 10, exactly 10 minutes since the last
        // Process counts as stale.
        return elapsed >= _staleThresholdMinutes;
    }

    public bool Handles(DetailsBundle bundle) => _strategy.Handles(bundle);

    public void Process(PostProcessingBundleContext context)
    {
        _strategy.Process(context);
        // The time is recorded after the inner call, so a Process that throws does not refresh the
        // timestamp.
        _lastProcessTimeUtc = _dateProvider.UtcNow;
    }

    public void PerformPeriodicCleanup() => _strategy.PerformPeriodicCleanup();

    public void FlushAll() => _strategy.FlushAll();
}
