/*
 * A bounded first-in, first-out channel of detail bundles that allows many readers and many
 * writers. Consumers wait for data and then drain it with Dequeue. When the channel is full,
 * Enqueue reports failure instead of blocking.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Queue;

public class PostProcessingQueue : IProcessingQueue<DetailsBundle>
{
    private readonly Channel<DetailsBundle> _channel;

    public PostProcessingQueue(int queueMaxLength)
    {
        // The capacity must be at least 1; BoundedChannelOptions throws for smaller values.
        _channel = Channel.CreateBounded<DetailsBundle>(new BoundedChannelOptions(queueMaxLength)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
    }

    public int Count => _channel.Reader.Count;

    public bool Enqueue(DetailsBundle bundle)
    {
        return _channel.Writer.TryWrite(bundle);
    }

    public DetailsBundle Dequeue()
    {
        // Returns null when nothing is queued, which is how callers know the queue is drained.
        _channel.Reader.TryRead(out var bundle);
        return bundle;
    }

    public ValueTask<bool> WaitToReadAsync(System.Threading.CancellationToken token)
    {
        return _channel.Reader.WaitToReadAsync(token);
    }
}
