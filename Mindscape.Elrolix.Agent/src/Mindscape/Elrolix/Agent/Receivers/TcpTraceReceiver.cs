/*
 * Listens for TCP connections on the configured port on all interfaces. Each accepted client gets
 * a TcpClientWorker on a new thread, identified by its remote endpoint, and the worker's events
 * feed the packet and byte counters. A disposed listener is recreated. Socket errors are rethrown
 * unless cancellation was requested, and other errors are logged while the loop continues.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;

namespace Mindscape.Elrolix.Agent.Receivers
{
    public class TcpTraceReceiver : TraceReceiverBase, ITraceReceiver
    {
        private const int PollingDelay = 10;

        private readonly int _port;

        private TcpListener _listener;

        public TcpTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token) : base(queue, logger, token)
        {
            _port = configuration.TraceTcpListeningPort;
            _listener = null;
        }

        public void Execute()
        {
            var endpoint = new IPEndPoint(IPAddress.Any, _port);
            ConfigureClient(endpoint);

            while (!_token.IsCancellationRequested)
            {
                try
                {
                    // AcceptTcpClient does not take the token, so cancellation is checked only
                    // after an accept or an exception.
                    var client = _listener.AcceptTcpClient();

                    if (client != null)
                    {
                        var worker = new TcpClientWorker(client.Client.RemoteEndPoint.ToString(), client, _logger, _queue, _token);

                        worker.DataReceived += (sender, bytes) =>
                        {
                            _packetsReceived++;
                            _bytesReceived += bytes;
                        };

                        // Worker threads are not tracked, so they stop only through the shared
                        // token, a disconnect or a bad packet.
                        new Thread(worker.Execute).Start();
                    }
                }
                catch (SocketException)
                {
                    if (!_token.IsCancellationRequested)
                        throw;
                }
                catch (ObjectDisposedException ex)
                {
                    ConfigureClient(endpoint);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }

                Thread.Sleep(PollingDelay);
            }

            _logger.Log("TcpTraceReceiver stopped");
        }

        private void ConfigureClient(IPEndPoint endpoint)
        {
            // Any earlier listener is stopped before the replacement starts, so the two never hold
            // the endpoint at the same time.
            _listener?.Stop();
            _listener = new TcpListener(endpoint);
            _listener.Start();
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }
}
