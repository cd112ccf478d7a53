using System.Collections.Concurrent;
using Mindscape.Elrolix.APM.Messages;

namespace Mindscape.Elrolix.Agent.Queue;

/// <inheritdoc cref="ConcurrentQueue{T}"/>
public class TraceBundleQueue : ConcurrentQueue<TraceBundle>, IProcessingQueue<TraceBundle>
{
    /// <inheritdoc/>
    public bool Enqueue(TraceBundle bundle)
    {
        // The queue is unbounded, so every bundle is accepted.
        base.Enqueue(bundle);
        return true;
    }

    /// <inheritdoc/>
    public TraceBundle Dequeue()
    {
        // Returns null when the queue is empty.
        TryDequeue(out var payload);
        return payload;
    }
}
