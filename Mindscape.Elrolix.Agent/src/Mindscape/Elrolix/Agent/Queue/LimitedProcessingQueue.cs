/*
 * Wraps a ProcessingQueue with a limit. When the inner count reaches the limit, Enqueue refuses
 * items by returning false until Dequeue has emptied the inner queue. After that, accepting
 * resumes. Count and WaitToReadAsync pass straight through to the inner queue.
 */
namespace Mindscape.Elrolix.Agent.Queue
{
    using System;
    using Mindscape.Elrolix.Agent.Common.Logging;
    using Mindscape.Elrolix.Agent.Logging;

    /// <summary>
    /// Acts as a proxy for a processing queue ensuring its size is not exceeded 
    /// and behaving as if the queue is terminating when writing to it whenever that limit is exceeded
    /// </summary>
    public class LimitedProcessingQueue : IProcessingQueue<byte[]>
    {
        private readonly int _limit;
        private readonly ProcessingQueue _innerQueue;
        private readonly IAgentLogger _logger;
        /// <summary>
        /// This flag is true from the moment the limit is reached until the inner queue has been
        /// drained completely.
        /// </summary>
        private bool _waitingForDrain;

        public LimitedProcessingQueue(int limit, ProcessingQueue innerQueue, IAgentLogger logger)
        {
            if (limit <= 0)
            {
                throw new ArgumentException("Limit must be great than 0");
            }

            if (innerQueue == null)
            {
                throw new ArgumentException("Initial queue must be instantiated");
            }

            _limit = limit;
            _innerQueue = innerQueue;
            _logger = logger;
        }

        public bool Enqueue(byte[] buf)
        {
            if (_waitingForDrain)
            {
                return false;
            }

            _innerQueue.Enqueue(buf);

            // For example, with a limit of 3 the third accepted item sets the flag and is kept,
            // and the fourth Enqueue returns false.
            if (_innerQueue.Count >= _limit)
            {
                _logger.Log("LimitedProcessingQueue", LogLevel.Verbose, $"The limit of messages has been reached: {_limit}. Draining the Processing Queue started");
                _waitingForDrain = true;
            }

            return true;
        }

        public byte[] Dequeue()
        {
            // The inner item is converted to a byte array before the drain state is checked.
            var item = _innerQueue.Dequeue().ToArray();

            // Accepting resumes only when the queue is completely empty, not merely when it drops
            // below the limit.
            if (_waitingForDrain && _innerQueue.IsEmpty)
            {
                _logger.Log("LimitedProcessingQueue", LogLevel.Verbose, "Draining the Processing Queue finished");
                _waitingForDrain = false;
            }

            return item;
        }

        public int Count
        {
            get
            {
                return _innerQueue.Count;
            }
        }

        public System.Threading.Tasks.ValueTask<bool> WaitToReadAsync(System.Threading.CancellationToken token)
        {
            return _innerQueue.WaitToReadAsync(token);
        }
    }
}
