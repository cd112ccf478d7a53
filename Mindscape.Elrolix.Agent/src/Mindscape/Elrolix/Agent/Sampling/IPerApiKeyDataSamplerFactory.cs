/*
 * A sampler factory that reports whether a configuration's sampling differs from its own.
 */
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Sampling;

public interface IPerApiKeyDataSamplerFactory : IDataSamplerFactory
{
    bool SamplingIsDifferent(IProcessConfiguration config);
}
