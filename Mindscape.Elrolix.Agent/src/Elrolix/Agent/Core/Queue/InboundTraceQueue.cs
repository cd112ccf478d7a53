/*
 * Channel-backed queue of trace payloads that any number of threads may write and read. Writes
 * never wait. TryWrite fails at once when MaxCapacity items are queued, and that payload is lost
 * without being counted. After each accepted write, the current depth is folded into a running
 * maximum with a compare-and-swap loop. The byte-array interface view works on the same channel:
 * Dequeue copies each payload into a new array and returns null when the queue is empty.
 */
using System.Threading.Channels;
using Mindscape.Elrolix.Agent.Queue;

namespace Elrolix.Agent.Core.Queue;

/// <summary>
/// Bounded queue of raw trace payloads that records the highest depth reached after a successful
/// write. As an IProcessingQueue of byte arrays it takes what the command-stream file receiver reads.
/// </summary>
public sealed class InboundTraceQueue : IProcessingQueue<byte[]>
{
    private readonly Channel<ReadOnlyMemory<byte>> channel;
    private int highWatermark;

    public InboundTraceQueue()
        : this(100_000)
    {
    }

    public InboundTraceQueue(int maxCapacity)
    {
        MaxCapacity = maxCapacity;
        channel = Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(maxCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
    }

    public int MaxCapacity { get; }

    public int Count => channel.Reader.Count;

    public int HighWatermark => Volatile.Read(ref highWatermark);

    public void Enqueue(ReadOnlyMemory<byte> payload)
    {
        TryEnqueue(payload);
    }

    public bool TryEnqueue(ReadOnlyMemory<byte> payload)
    {
        if (!channel.Writer.TryWrite(payload))
        {
            return false;
        }

        // Count is read after the write, so with other threads active the recorded depth is a
        // snapshot that can differ from the depth this write alone produced.
        UpdateHighWatermark(channel.Reader.Count);
        return true;
    }

    public bool TryDequeue(out ReadOnlyMemory<byte> payload)
    {
        return channel.Reader.TryRead(out payload);
    }

    bool IProcessingQueue<byte[]>.Enqueue(byte[] buf) => TryEnqueue(buf);

    byte[] IProcessingQueue<byte[]>.Dequeue() => TryDequeue(out var payload) ? payload.ToArray() : null;

    public ValueTask<bool> WaitToReadAsync(CancellationToken token)
    {
        return channel.Reader.WaitToReadAsync(token);
    }

    /// <summary>
    /// Raises highWatermark only when count is larger. Example: stored 5, two threads report 7 and
    /// 9. If 7 swaps first, the 9 thread gets prior 7, retries and stores 9. If 9 swaps first, the
    /// 7 thread sees 9 and leaves the loop.
    /// </summary>
    private void UpdateHighWatermark(int count)
    {
        var observed = Volatile.Read(ref highWatermark);
        while (count > observed)
        {
            var prior = Interlocked.CompareExchange(ref highWatermark, count, observed);
            if (prior == observed)
            {
                return;
            }

            observed = prior;
        }
    }
}
