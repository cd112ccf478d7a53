/*
 * A long-running sampling task that exposes a count of dropped traces and the total processing
 * time in milliseconds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.Elrolix.Agent.Sampling;

public interface ISamplingWorker
{
    long DroppedFromSampling { get; }
    long TotalProcessingTimeInMillis { get; }

    Task Execute(CancellationToken token);
}
