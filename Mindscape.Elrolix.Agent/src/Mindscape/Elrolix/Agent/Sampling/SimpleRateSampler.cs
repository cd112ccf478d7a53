/*
 * Keeps a fixed fraction of traces by counting calls, without looking at what the bundles contain.
 * Out of each run of limit calls, the first take calls are accepted. For example, with take 2 and
 * limit 5, calls 1 and 2 are accepted, calls 3 to 5 are rejected, and the cycle then starts again.
 * The counter has no locking.
 */
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Sampling;

/// <summary>
/// A simple data sampler that maintains a count from 0 to a limit,
/// and said counter is reset after it reaches the limit
/// </summary>
public class SimpleRateSampler : IDataSampler
{
    private int _count;
    private readonly int _take;
    private readonly int _limit;

    public SimpleRateSampler(int take, int limit)
    {
        // The arguments are clamped so that 1 ≤ take ≤ limit. For example, (0, 0) becomes (1, 1),
        // which accepts every trace, and (3, 2) becomes (2, 2).
        if (take < 1)
        {
            take = 1;
        }

        if (limit < 1)
        {
            limit = 1;
        }

        if (take > limit)
        {
            take = limit;
        }

        _take = take;
        _limit = limit;
    }

    public int Take => _take;

    public int Limit => _limit;
    public bool TakeSample(DetailsBundle trace)
    {
        // The reset happens before the increment, so the call after the limit is reached counts as
        // call 1 of a new cycle.
        Reset();
        _count++;

        return _count <= _take;
    }

    private void Reset()
    {
        if (_count >= _limit)
        {
            _count = 0;
        }
    }

    public static SimpleRateSampler Create(ISamplingSettingsProvider samplingSettingsProvider)
    {
        var settings = SamplingSettingsFactory.GetInstance().CreateSimpleSamplingSettings(samplingSettingsProvider);

        // The sample amount becomes take, and the bucket size becomes limit.
        return new SimpleRateSampler(settings.SampleAmount, settings.SampleBucketSize);
    }
}
