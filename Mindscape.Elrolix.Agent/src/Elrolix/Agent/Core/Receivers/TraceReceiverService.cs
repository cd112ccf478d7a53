using System.Net;
using Elrolix.Agent.Core.Queue;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Receivers;

namespace Elrolix.Agent.Core.Receivers;

/// <summary>
/// Runs the receivers NetworkTransmissionMode names (UDP, TCP, named pipe, the profiler's
/// command-stream files in ProfilerCommandStreamFilePath) and, when
/// LocalInboundTraceFolder is set, the command-file receiver. Each hands what it receives to the
/// inbound trace queue, which the trace manager reads.
/// </summary>
public sealed class TraceReceiverService(
    IAgentConfiguration configuration,
    InboundTraceQueue inboundTraceQueue,
    UdpReceiver udpReceiver,
    TcpReceiver tcpReceiver,
    PipeReceiver pipeReceiver,
    LocalFileReceiver localFileReceiver,
    IAgentLogger agentLogger,
    ILogger<TraceReceiverService> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var mode = configuration.NetworkTransmissionMode;
        var receivers = new List<Task>();

        if (mode.HasFlag(NetworkTransmissionMode.Udp))
        {
            // A multicast group is joined on the wildcard address; a loopback address such as
            // 127.0.0.1 in the setting listens for unicast datagrams on that address only.
            var address = configuration.TraceUdpMulticastAddress;
            var multicast = !IPAddress.IsLoopback(address);
            var udpConfig = new UdpReceiver.UdpConfig
            {
                Purpose = "Traces",
                ListeningAddress = multicast ? IPAddress.Any : address,
                ListeningPort = configuration.TraceUdpListeningPort,
                MulticastAddress = multicast ? address : null
            };
            receivers.Add(Run("UDP", token => udpReceiver.Listen(udpConfig, Enqueue, token), stoppingToken));
        }

        if (mode.HasFlag(NetworkTransmissionMode.Tcp))
        {
            var tcpConfig = new TcpReceiver.TcpConfig { Purpose = "Traces", ListeningPort = configuration.TraceTcpListeningPort };
            receivers.Add(Run("TCP", token => tcpReceiver.Listen(tcpConfig, Enqueue, token), stoppingToken));
        }

        if (mode.HasFlag(NetworkTransmissionMode.NamedPipe))
        {
            var pipeConfig = new PipeReceiver.PipeConfig(configuration.TraceListenPipeName) { Purpose = "Traces" };
            receivers.Add(Run("Pipe", token => pipeReceiver.Listen(pipeConfig, Enqueue, token), stoppingToken));
        }

        if (mode.HasFlag(NetworkTransmissionMode.File))
        {
            receivers.Add(Run("Command stream", token => Task.Run(() => new FileTraceReceiver(agentLogger, configuration, inboundTraceQueue, token).Execute(), token), stoppingToken));
        }

        if (!string.IsNullOrWhiteSpace(configuration.LocalInboundTraceFolder))
        {
            var fileConfig = new LocalFileReceiver.LocalFileConfig(configuration.LocalInboundTraceFolder);
            receivers.Add(Run("File", token => localFileReceiver.Listen(fileConfig, Enqueue, token), stoppingToken));
        }

        return Task.WhenAll(receivers);
    }

    /// <summary>
    /// A full queue drops the payload; nothing is sent back to the profiler.
    /// </summary>
    private Task<Acknowledgement> Enqueue(ReadOnlyMemory<byte> payload, CancellationToken token)
    {
        inboundTraceQueue.Enqueue(payload);
        return Acknowledgement.EmptyAcknowledgmentTask;
    }

    /// <summary>
    /// A receiver that fails (e.g. its port is taken) is logged and leaves the others running.
    /// </summary>
    private async Task Run(string name, Func<CancellationToken, Task> listen, CancellationToken token)
    {
        try
        {
            await listen(token);
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Receiver} receiver stopped", name);
        }
    }
}
