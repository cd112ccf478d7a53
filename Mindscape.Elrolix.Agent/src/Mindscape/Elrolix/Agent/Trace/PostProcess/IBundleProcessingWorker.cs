/*
 * Async worker reporting post-processed and filter-discarded counts and total processing
 * milliseconds.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public interface IBundleProcessingWorker
    {
        Task Execute(CancellationToken token);

        long PostProcessed { get; }

        long DiscardedByFilter { get; }

        long TotalProcessingTimeInMillis { get; }
    }
}
