using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Queue;

/// <summary>
/// Concurrent queue with a soft length cap. The separate count can lag the real queue under
/// contention, so the cap may be exceeded briefly.
/// </summary>
public class ManagedConcurrentQueue<T> : IEnumerable<T>
{
    private readonly ConcurrentQueue<T> _queue = new();
    private int _count;
    private readonly int _queueMaxLength;

    public ManagedConcurrentQueue(int queueMaxLength = int.MaxValue)
    {
        _queueMaxLength = queueMaxLength;
    }

    // Enqueue an item and increment the count
    public bool Enqueue(T item)
    {
        // Check if the queue has reached its maximum length
        if (_count >= _queueMaxLength)
            return false;

        // The check and the increment are not atomic together, so concurrent callers can each pass
        // the limit check.
        _queue.Enqueue(item);
        // Use Interlocked.Increment to atomically increment the count
        Interlocked.Increment(ref _count);

        return true; // Successfully enqueued
    }

    // Dequeue an item and reduce the count
    public T Dequeue()
    {
        // Returns default when the count says the queue is empty, even if an enqueue is still
        // finishing.
        if (_count == 0)
            return default;
        
        if (!_queue.TryDequeue(out var result))
        {
            // Resolve flapping values by treating the queue as empty
            Interlocked.Exchange(ref _count, 0);
        }
        else
        {
            // Use Interlocked.Decrement to atomically decrement the count
            Interlocked.Decrement(ref _count);
        }
        
        return result;
    }

    // The current count
    public int Count => _count;

    /// <summary>
    /// Enumeration works on a snapshot of the inner queue and ignores the count.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => _queue.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void CopyTo(T[] array, int index)
    {
        _queue.CopyTo(array, index);
    }
}
