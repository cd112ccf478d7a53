using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;

/// <summary>
/// Receives agent commands from a UDP multicast group on a fixed port and processes them through
/// the shared queue.
/// </summary>
public class UdpReceiver : LoggingReceiverBase, ILoggingTraceReceiver
{
    private const int LOG_AGENT_PORT = 2799;

    private readonly UdpClient _client;

    private bool _running = true;

    private readonly IPAddress _multicastAddress;

    public UdpReceiver(bool rawMode, bool recordMode, IOutputLogger outputLogger, Common.IAgentConfiguration configuration) :
        base(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings"), outputLogger, rawMode, recordMode)
    {
        _multicastAddress = configuration.TraceUdpMulticastAddress;
        _client = new UdpClient();
    }

    public void Execute(CancellationToken token)
    {
        var listenAddress = new IPEndPoint(IPAddress.Any, LOG_AGENT_PORT);
        // Address reuse lets several listeners on one machine bind the same multicast port.
        _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _client.Client.Bind(listenAddress);
        _client.JoinMulticastGroup(_multicastAddress);

        InitializeRecording();

        // Runs the queue drain without awaiting it and with no dump file. Exceptions from it are
        // not observed here.
        _ = ProcessQueue(string.Empty, token);

        while (_running)
        {
            try
            {
                // The endpoint is overwritten with each sender's address, which is not used
                // further.
                var received = _client.Receive(ref listenAddress);
                // Close during Dispose can also end the blocking Receive with an empty datagram
                // (as on Linux), which is not a payload.
                if (!_running)
                {
                    break;
                }
                HandlePayload(received, token);
            }
            catch (SocketException)
            {
                // Close during Dispose can make the blocking Receive throw. That exception is
                // swallowed only once _running has been cleared.
                if (_running)
                {
                    throw;
                }
            }
        }
    }

    public override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _running = false;
            _client?.Close();
        }
        base.Dispose(disposing);
    }
}
