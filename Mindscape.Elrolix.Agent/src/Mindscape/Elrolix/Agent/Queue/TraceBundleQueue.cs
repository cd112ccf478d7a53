using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Messages;

namespace Mindscape.Elrolix.Agent.Queue;

/// <inheritdoc cref="ConcurrentQueue{T}"/>
public class TraceBundleQueue : ConcurrentQueue<TraceBundle>, IProcessingQueue<TraceBundle>
{
    /// <summary>
    /// Holds at most one pending wake-up for WaitToReadAsync; Enqueue posts one after adding.
    /// </summary>
    private readonly Channel<bool> _itemAdded = Channel.CreateBounded<bool>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });

    /// <inheritdoc/>
    public bool Enqueue(TraceBundle bundle)
    {
        // The queue is unbounded, so every bundle is accepted.
        base.Enqueue(bundle);
        _itemAdded.Writer.TryWrite(true);
        return true;
    }

    /// <inheritdoc/>
    public TraceBundle Dequeue()
    {
        // Returns null when the queue is empty.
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
