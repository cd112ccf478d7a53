/*
 * Strategy that claims bundles through Handles, processes a post-processing context, and exposes
 * periodic cleanup and a full flush.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public interface IThreadCorrelationStrategy
    {
        bool Handles(DetailsBundle bundle);

        void Process(
            PostProcessingBundleContext postProcessingContext);

        void PerformPeriodicCleanup();

        void FlushAll();
    }
}
