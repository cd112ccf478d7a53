using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Sampling
{
    public interface IDataSampler
    {
        /// <summary>
        /// Takes a sample from the incoming details
        /// </summary>
        /// <param name="detailsBundle">The data to sample from</param>
        /// <returns>True if a sample was taken</returns>
        bool TakeSample(DetailsBundle detailsBundle);
    }
}
