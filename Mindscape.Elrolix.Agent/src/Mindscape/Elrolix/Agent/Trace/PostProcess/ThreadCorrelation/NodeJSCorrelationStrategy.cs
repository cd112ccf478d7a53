/*
 * Pass-through strategy for Node.js bundles. Each bundle passed to Process goes straight onto the
 * output queue with no cross-thread correlation, so no state is held and cleanup and flushing have
 * nothing to do.
 */
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class NodeJSCorrelationStrategy : IThreadCorrelationStrategy
{
    private readonly IProcessingQueue<DetailsBundle> _outputQueue;
        
    public NodeJSCorrelationStrategy(IProcessingQueue<DetailsBundle> outputQueue)
    {
        _outputQueue = outputQueue;
    }

    public bool Handles(DetailsBundle bundle)
    {
        return bundle.ProcessType == ProcessType.NodeJs;
    }

    public void Process(PostProcessingBundleContext postProcessingContext)
    {
        _outputQueue.Enqueue(postProcessingContext.Bundle);
    }

    public void PerformPeriodicCleanup() { }

    public void FlushAll() { }
}
