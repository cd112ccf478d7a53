/*
 * Builds a thread correlation strategy for a given details bundle, connected to the queue that
 * receives output bundles.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

namespace Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation
{
    public interface IThreadCorrelationStrategyFactory
    {
        IThreadCorrelationStrategy CreateFor( DetailsBundle bundle, IProcessingQueue< DetailsBundle > outputQueue );
    }
}
