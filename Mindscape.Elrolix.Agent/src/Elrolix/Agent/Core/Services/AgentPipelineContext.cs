/*
 * Immutable holder for the sampling worker and the live blacklist worker. Construction throws
 * ArgumentNullException if either is null, so both properties are never null.
 */
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services.Blacklist;

namespace Elrolix.Agent.Core.Services;

public sealed class AgentPipelineContext(ISamplingWorker samplingWorker, ILiveBlacklistWorker liveBlacklistWorker)
{
    public ISamplingWorker SamplingWorker { get; } = samplingWorker ?? throw new ArgumentNullException(nameof(samplingWorker));
    public ILiveBlacklistWorker LiveBlacklistWorker { get; } = liveBlacklistWorker ?? throw new ArgumentNullException(nameof(liveBlacklistWorker));
}
