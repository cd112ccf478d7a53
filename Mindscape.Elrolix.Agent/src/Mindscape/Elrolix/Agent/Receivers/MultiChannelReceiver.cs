/*
 * Combines several receivers into one. Execute starts each channel's Execute on its own task and
 * then blocks until the token is cancelled. The counters are summed across all channels on every
 * read, and Dispose disposes each channel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Receivers
{
    public class MultiChannelReceiver : ITraceReceiver
    {
        private readonly CancellationToken _token;
        private readonly ILogger _logger;
        private readonly List<ITraceReceiver> _channels;

        public long PacketsReceived => _channels.Sum(c => c.PacketsReceived);

        public long BytesReceived => _channels.Sum(c => c.BytesReceived);

        public MultiChannelReceiver(List<ITraceReceiver> channels, ILogger logger, CancellationToken token)
        {
            _channels = channels;
            _token = token;
            _logger = logger;
        }

        public void Execute()
        {
            // The tasks are not awaited, so an exception inside a channel stays in its task and
            // does not end this method.
            _channels.ForEach(c => Task.Run(() =>
            {
                    c.Execute();
            }, _token));

            // wait for cancellation
            _token.WaitHandle.WaitOne();
        }

        public void Dispose()
        {
            _channels.ForEach(c => c.Dispose());
        }
    }
}
