/*
 * Async thread correlation worker that reports its total processing milliseconds.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public interface IThreadCorrelationWorker
    {
        Task Execute(CancellationToken token);

        long TotalProcessingTimeInMillis { get; }
    }
}
