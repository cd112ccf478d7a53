/*
 * Receives UDP datagrams on the configured port on all local interfaces after joining the
 * configured multicast group. Each datagram is queued as one item and counted toward the packet
 * and byte totals. A disposed client is rebuilt and rebound. Socket errors are rethrown unless
 * cancellation was requested, and other errors are logged while receiving continues.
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
    public class UdpTraceReceiver : TraceReceiverBase, ITraceReceiver
    {
        private UdpClient _client;
        private readonly int _port;
        private readonly IPAddress _multicastAddress;

        public UdpTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token) : base(queue, logger, token)
        {
            _port = configuration.TraceUdpListeningPort;
            _multicastAddress = configuration.TraceUdpMulticastAddress;
            // Execute replaces this client through ConfigureClient, which closes this first
            // instance before anything is bound.
            _client = new UdpClient();
        }

        public void Execute()
        {
            var endpoint = new IPEndPoint(IPAddress.Any, _port);
            ConfigureClient(endpoint);

            while (!_token.IsCancellationRequested)
            {
                try
                {
                    // Receive overwrites the endpoint variable with the sender's address, which is
                    // why the rebind below builds a new local endpoint instead of reusing it.
                    var data = _client.Receive(ref endpoint);
                    _packetsReceived++;
                    _bytesReceived += data.Length;
                    // Each datagram is queued exactly as received, with no size check or
                    // splitting.
                    _queue.Enqueue(data);
                }
                catch (SocketException)
                {
                    if (!_token.IsCancellationRequested)
                        throw;
                }
                catch (ObjectDisposedException ex)
                {
                    // After a disposed socket, a fresh one is bound to the local listening endpoint
                    // on the configured port.
                    ConfigureClient(new IPEndPoint(IPAddress.Any, _port));
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }
            }

            _logger.Log("UdpTraceReceiver stopped");
        }

        private void ConfigureClient(IPEndPoint endpoint)
        {
            _client?.Close();
            _client = new UdpClient();
            // ReuseAddress is set before Bind so that other sockets can bind the same port,
            // letting several multicast listeners share it.
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _client.Client.Bind(endpoint);
            // Membership is joined after binding, so datagrams sent to the group reach this bound
            // port.
            _client.JoinMulticastGroup(_multicastAddress);
        }

        public void Dispose()
        {
            _client?.Close();
        }
    }
}
