using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler;

/// <summary>
/// Receives the profiler's log datagrams (UTF-8 text, one message each) on the profiler log port,
/// from the agent's multicast group or sent directly, and prints each with the time it arrived.
/// </summary>
public class UdpReceiver : IDisposable
{
    /// <summary>
    /// The port profilers in debug mode send their log messages to; the agent's commands use 2799.
    /// </summary>
    public const int LOG_PROFILER_PORT = 2798;

    private readonly IOutputLogger _outputLogger;

    private readonly IPAddress _multicastAddress;

    private readonly UdpClient _client;

    private bool _running = true;

    public UdpReceiver(IOutputLogger outputLogger, IAgentConfiguration configuration)
    {
        _outputLogger = outputLogger;
        _multicastAddress = configuration.TraceUdpMulticastAddress;
        _client = new UdpClient();
    }

    /// <summary>
    /// Blocks until Dispose closes the socket.
    /// </summary>
    public void Execute()
    {
        var listenAddress = new IPEndPoint(IPAddress.Any, LOG_PROFILER_PORT);
        // Address reuse lets several tails, and a diagnostics session, listen at once.
        _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _client.Client.Bind(listenAddress);
        _client.JoinMulticastGroup(_multicastAddress);

        while (_running)
        {
            try
            {
                var received = _client.Receive(ref listenAddress);
                // Close during Dispose can also end Receive with an empty datagram (as on Linux).
                if (!_running)
                {
                    break;
                }
                var message = Encoding.UTF8.GetString(received).TrimEnd('\0', '\r', '\n');
                _outputLogger.WriteLine("[{0}] {1}: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), listenAddress, message);
            }
            catch (SocketException)
            {
                // Dispose closes the socket under a blocking Receive; only then is the error
                // expected.
                if (_running)
                {
                    throw;
                }
            }
            catch (ObjectDisposedException) when (!_running)
            {
            }
        }
    }

    /// <summary>
    /// Stops Execute; the output logger belongs to the caller and stays open.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        _client.Close();
    }
}
