/*
 * Pass-through strategy for Ruby bundles. Each bundle passed to Process is enqueued on the output
 * queue unchanged, with no cross-thread correlation, so no state is held and cleanup and flushing
 * have no work.
 */
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class RubyCorrelationStrategy : IThreadCorrelationStrategy
{
    private readonly IProcessingQueue<DetailsBundle> _outputQueue;

    public RubyCorrelationStrategy(IProcessingQueue<DetailsBundle> outputQueue)
    {
        _outputQueue = outputQueue;
    }

    public bool Handles(DetailsBundle bundle)
    {
        return bundle.ProcessType == ProcessType.Ruby;
    }

    public void Process(PostProcessingBundleContext postProcessingContext)
    {
        _outputQueue.Enqueue(postProcessingContext.Bundle);
    }

    public void PerformPeriodicCleanup() { }

    public void FlushAll() { }
}
