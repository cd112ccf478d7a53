using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Sampling;

/// <summary>
/// Sampler used when no sampling method is configured; accepts every trace
/// </summary>
public class AcceptAllSampler : IDataSampler
{
    /// <summary>
    /// Returns whether a trace should be sampled
    /// </summary>
    public bool TakeSample(DetailsBundle detailsBundle)
    {
        // Every trace is kept, so the bundle is never read and may carry any content.
        return true;
    }
}
