using System.Collections.Concurrent;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Queue;

/// <inheritdoc cref="ConcurrentQueue{T}"/>
public class BatchQueue : ConcurrentQueue<DetailsBundle>, IProcessingQueue<DetailsBundle>
{
    /// <inheritdoc/>
    public bool Enqueue(DetailsBundle bundle)
    {
        // The queue is unbounded, so enqueueing always reports success.
        base.Enqueue(bundle);
        return true;
    }

    /// <inheritdoc/>
    public DetailsBundle Dequeue()
    {
        // Returns null when the queue is empty instead of throwing.
        TryDequeue(out var payload);
        return payload;
    }
}
