using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Queue;

/// <inheritdoc cref="ConcurrentQueue{T}"/>
public class BatchQueue : ConcurrentQueue<DetailsBundle>, IProcessingQueue<DetailsBundle>
{
    /// <summary>
    /// Holds at most one pending wake-up for WaitToReadAsync; Enqueue posts one after adding.
    /// </summary>
    private readonly Channel<bool> _itemAdded = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    /// <inheritdoc/>
    public bool Enqueue(DetailsBundle bundle)
    {
        // The queue is unbounded, so enqueueing always reports success.
        base.Enqueue(bundle);
        _itemAdded.Writer.TryWrite(true);
        return true;
    }

    /// <inheritdoc/>
    public DetailsBundle Dequeue()
    {
        // Returns null when the queue is empty instead of throwing.
        TryDequeue(out var payload);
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
