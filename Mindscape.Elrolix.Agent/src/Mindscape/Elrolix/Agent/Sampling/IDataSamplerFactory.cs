/*
 * Picks the data sampler that judges a given trace bundle.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Sampling
{
    public interface IDataSamplerFactory
    {
        IDataSampler GetDataSampler(DetailsBundle trace);
    }
}
