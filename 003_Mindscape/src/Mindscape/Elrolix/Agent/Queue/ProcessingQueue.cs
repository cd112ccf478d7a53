using System;
using System.Collections.Concurrent;

namespace Mindscape.Elrolix.Agent.Queue;

/// <inheritdoc cref="ConcurrentQueue{T}"/>
public class ProcessingQueue : ConcurrentQueue<ReadOnlyMemory<byte>>, IProcessingQueue<ReadOnlyMemory<byte>>
{
    /// <inheritdoc/>
    public bool Enqueue(ReadOnlyMemory<byte> payload)
    {
        // There is no limit, so this always returns true.
        base.Enqueue(payload);
        return true;
    }

    /// <inheritdoc/>
    public ReadOnlyMemory<byte> Dequeue()
    {
        // An empty queue yields a default ReadOnlyMemory, which has length 0.
        TryDequeue(out ReadOnlyMemory<byte> payload);
        return payload;
    }
}
