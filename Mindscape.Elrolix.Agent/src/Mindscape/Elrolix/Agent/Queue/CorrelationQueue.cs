/*
 * A bounded first-in, first-out channel of post-processing contexts, with a single reader and many
 * writers. Writers never block. A consumer waits with WaitToReadAsync, then drains the queue with
 * Dequeue until it returns null.
 */
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Trace.PostProcess;

namespace Mindscape.Elrolix.Agent.Queue;

/// <summary>
/// By default the capacity is int.MaxValue, so in practice it has no limit.
/// </summary>
public class CorrelationQueue(int queueMaxLength = int.MaxValue) : IProcessingQueue<PostProcessingBundleContext>
{
    /// <summary>
    /// SingleReader is true, so only one consumer may read at a time.
    /// </summary>
    private readonly Channel<PostProcessingBundleContext> _channel = Channel.CreateBounded<PostProcessingBundleContext>(
            new BoundedChannelOptions(queueMaxLength)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            }
        );

    public int Count => _channel.Reader.Count;

    public bool Enqueue(PostProcessingBundleContext context)
    {
        // TryWrite returns false at once when the channel is full. The Wait mode only affects
        // asynchronous writes, which this class does not make.
        return _channel.Writer.TryWrite(context);
    }

    public PostProcessingBundleContext Dequeue()
    {
        // When the channel is empty, TryRead fails and context stays at its default, null.
        _channel.Reader.TryRead(out var context);
        return context;
    }

    public ValueTask<bool> WaitToReadAsync(System.Threading.CancellationToken token)
    {
        return _channel.Reader.WaitToReadAsync(token);
    }
}
