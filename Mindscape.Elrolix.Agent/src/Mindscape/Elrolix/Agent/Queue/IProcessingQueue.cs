/*
 * A queue with a count and an async wait for readable items; Enqueue reports acceptance as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.Elrolix.Agent.Queue;

public interface IProcessingQueue<T>
{
    bool Enqueue(T buf);
    T Dequeue();

    int Count { get; }

    ValueTask<bool> WaitToReadAsync(CancellationToken token);
}
