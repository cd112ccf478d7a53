/*
 * Holds the queue, logger and token that trace receivers share. It also keeps packet and byte
 * counters that subclasses increment and expose through read-only properties.
 */
namespace Mindscape.Elrolix.Agent.Receivers
{
    using System.Threading;
    using Mindscape.Elrolix.Agent.Logging;
    using Mindscape.Elrolix.Agent.Queue;

    public abstract class TraceReceiverBase
    {
        protected readonly IProcessingQueue<byte[]> _queue;
        protected readonly CancellationToken _token;
        protected readonly IAgentLogger _logger;
        /// <summary>
        /// Subclasses update these counters directly, and the properties only read them.
        /// </summary>
        protected long _packetsReceived;
        protected long _bytesReceived;

        public long PacketsReceived
        {
            get { return _packetsReceived; }
        }

        public long BytesReceived
        {
            get { return _bytesReceived; }
        }

        protected TraceReceiverBase(IProcessingQueue<byte[]> queue, IAgentLogger logger, CancellationToken token)
        {
            _queue = queue;
            _logger = logger;
            _token = token;
        }
    }
}
