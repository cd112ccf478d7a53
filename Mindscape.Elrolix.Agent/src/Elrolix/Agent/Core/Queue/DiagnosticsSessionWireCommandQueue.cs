/*
 * Bounded queue of byte payloads for many writers and one reader, built on a channel. Writers call
 * Enqueue or TryEnqueue, and neither waits: when the channel is full the payload is dropped and a
 * counter goes up. The reader waits with WaitToReadAsync and then drains with TryDequeue.
 */
using System.Threading.Channels;

namespace Elrolix.Agent.Core.Queue;

public sealed class DiagnosticsSessionWireCommandQueue
{
    private const int DefaultCapacity = 100_000;

    private readonly Channel<ReadOnlyMemory<byte>> channel;
    /// <summary>
    /// Changed with Interlocked because several writers may fail at the same moment, and read with
    /// Interlocked.Read so the 64-bit value is not torn on 32-bit platforms.
    /// </summary>
    private long droppedCount;

    public DiagnosticsSessionWireCommandQueue()
        : this(DefaultCapacity)
    {
    }

    public DiagnosticsSessionWireCommandQueue(int maxCapacity)
    {
        if (maxCapacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCapacity));
        }

        channel = Channel.CreateBounded<ReadOnlyMemory<byte>>(
            new BoundedChannelOptions(maxCapacity)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });
    }

    public int Count => channel.Reader.Count;

    public long DroppedCount => Interlocked.Read(ref droppedCount);

    /// <summary>
    /// Ignores the result of TryEnqueue, so a full queue shows up only in DroppedCount.
    /// </summary>
    public void Enqueue(ReadOnlyMemory<byte> command)
    {
        TryEnqueue(command);
    }

    public bool TryEnqueue(ReadOnlyMemory<byte> command)
    {
        if (channel.Writer.TryWrite(command))
        {
            return true;
        }

        Interlocked.Increment(ref droppedCount);
        return false;
    }

    public bool TryDequeue(out ReadOnlyMemory<byte> command)
    {
        return channel.Reader.TryRead(out command);
    }

    public ValueTask<bool> WaitToReadAsync(CancellationToken token)
    {
        return channel.Reader.WaitToReadAsync(token);
    }
}
