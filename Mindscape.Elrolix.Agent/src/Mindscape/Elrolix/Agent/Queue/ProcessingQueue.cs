using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Mindscape.Elrolix.Agent.Queue;

/// <inheritdoc cref="ConcurrentQueue{T}"/>
public class ProcessingQueue : ConcurrentQueue<ReadOnlyMemory<byte>>, IProcessingQueue<ReadOnlyMemory<byte>>
{
    /// <summary>
    /// Holds at most one pending wake-up for WaitToReadAsync; Enqueue posts one after adding.
    /// </summary>
    private readonly Channel<bool> _itemAdded = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    /// <inheritdoc/>
    public bool Enqueue(ReadOnlyMemory<byte> payload)
    {
        // There is no limit, so this always returns true.
        base.Enqueue(payload);
        _itemAdded.Writer.TryWrite(true);
        return true;
    }

    /// <inheritdoc/>
    public ReadOnlyMemory<byte> Dequeue()
    {
        // An empty queue yields a default ReadOnlyMemory, which has length 0.
        TryDequeue(out ReadOnlyMemory<byte> payload);
        return payload;
    }

    /// <summary>
    /// Completes with true once the queue holds an item; a stale wake-up is consumed and waited past.
    /// </summary>
    public async ValueTask<bool> WaitToReadAsync(CancellationToken token)
    {
        while (IsEmpty)
        {
            await _itemAdded.Reader.WaitToReadAsync(token);
            _itemAdded.Reader.TryRead(out _);
        }

        return true;
    }
}
