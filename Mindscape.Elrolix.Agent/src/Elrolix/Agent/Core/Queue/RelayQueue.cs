/*
 * Bounded queue of typed bundles with many writers and one reader. When capacity is reached,
 * EnqueueAsync waits for room instead of dropping the item, so producers are held to the
 * consumer's pace. The reader takes work in batches: ReadBatchAsync waits for one item, then takes
 * whatever else is already queued, up to the limit.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Agent.Core.Model;
using System.Threading.Channels;

namespace Elrolix.Agent.Core.Queue;

public sealed class RelayQueue
{
    private readonly Channel<(BundleTypes Type, ISerializableBundle Item)> _channel;

    public RelayQueue(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        _channel = Channel.CreateBounded<(BundleTypes Type, ISerializableBundle Item)>(new BoundedChannelOptions(capacity)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
    }

    public int Count => _channel.Reader.Count;

    public ValueTask EnqueueAsync((BundleTypes Type, ISerializableBundle Item) item, CancellationToken token = default)
    {
        return _channel.Writer.WriteAsync(item, token);
    }

    public bool TryDequeue(out (BundleTypes Type, ISerializableBundle Item) item)
    {
        return _channel.Reader.TryRead(out item);
    }

    /// <summary>
    /// Because maxItems is a byte, a batch holds at most 255 items. Example: with a limit of 10 and
    /// 3 items queued, all 3 are returned at once rather than waiting for more. Cancellation before
    /// the first item arrives throws from ReadAsync.
    /// </summary>
    public async ValueTask<IReadOnlyList<(BundleTypes Type, ISerializableBundle Item)>> ReadBatchAsync(byte maxItems, CancellationToken token = default)
    {
        if (maxItems == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxItems));
        }
        var batch = new List<(BundleTypes Type, ISerializableBundle Item)>((int)maxItems);
        batch.Add(await _channel.Reader.ReadAsync(token));
        while (batch.Count < maxItems && _channel.Reader.TryRead(out var item))
        {
            batch.Add(item);
        }

        return batch;
    }
}
