/*
 * Registers post-processing strategies and delivers bundles, with Deliver returning a boolean
 * outcome.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public interface IPostProcessingStrategyManager
    {
        void Add(PostProcessingStrategy strategy);

        bool Deliver(DetailsBundle bundle);
    }
}
