/*
 * Runs a UDP listening loop that hands each datagram to a caller-supplied handler. When the
 * handler acknowledges with a message, that message is sent back to the sender as UTF-8. Listen
 * validates the endpoints, binds and optionally joins a multicast group, then receives into one
 * reused buffer, copying each datagram out before handing it on. Handler work that has not
 * finished is tracked, and Listen waits for all of it before returning. Each reply gets its own
 * copy of the sender address because every receive overwrites the shared one.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Core.Receivers;

public sealed class UdpReceiver
{
    private readonly ILogger _logger;

    public UdpReceiver(ILogger<UdpReceiver> logger)
    {
        _logger = logger;
    } 
    
    public record UdpConfig
    {
        public string Purpose { get; init; } = "Unknown";
        public IPAddress ListeningAddress { get; init; } = IPAddress.Loopback;
        public int ListeningPort { get; init; }
        public IPAddress? MulticastAddress { get; init; }
        /// <summary>
        /// Size in bytes of the socket's operating-system receive buffer, separate from the
        /// datagram buffer Listen reads into.
        /// </summary>
        public int ReceiveBufferSize { get; set; } = 8192;   
    }

    /// <summary>
    /// Runs until token is cancelled. Setup failures are logged and rethrown. Receive failures
    /// other than that cancellation are logged, and the loop continues.
    /// </summary>
    public async Task Listen(UdpConfig config, Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, CancellationToken token)
    {
        ReceiverEndpointPolicy.ValidateUdpEndpoint(
            config.ListeningAddress,
            config.MulticastAddress,
            nameof(config.ListeningAddress),
            nameof(config.MulticastAddress));
        _logger.LogInformation("UDP Receiver for {Purpose} is starting", config.Purpose);
        var localEndpoint = new IPEndPoint(config.ListeningAddress, config.ListeningPort);
        using var client = new UdpClient(config.ListeningAddress.AddressFamily);
        try
        {
            // Lets the address be shared with other sockets rather than claimed exclusively.
            client.ExclusiveAddressUse = false;
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            client.Client.Bind(localEndpoint);
            client.Client.ReceiveBufferSize = config.ReceiveBufferSize;
            if (config.MulticastAddress != null)
            {
                client.JoinMulticastGroup(config.MulticastAddress);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "UdpReceiver failed to start");
            throw;
        }

        // Allocated once and pinned, so every receive reuses the same memory and the garbage
        // collector does not move it.
        var buffer = GC.AllocateArray<byte>(65536 /* Max UDP size */, pinned: true);
        var bufferMem = buffer.AsMemory();
        // Serializing the local endpoint only gives an address of the right family and size. Each
        // ReceiveFromAsync overwrites it with the sender's address.
        var remoteAddress = localEndpoint.Serialize();
 
        _logger.LogInformation("Listening Address: {ListeningAddress:l}", config.ListeningAddress);
        _logger.LogInformation("Listening Port: {ListeningPort}", config.ListeningPort);
        _logger.LogInformation("Multicast Address: {MulticastAddress:l}", config.MulticastAddress);
        var activeOperations = new List<Task>();
        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var result = await client.Client
                        .ReceiveFromAsync(bufferMem, SocketFlags.None, remoteAddress, token)
                        .ConfigureAwait(false);
                    var bytesReceived = result;

                    if (bytesReceived > 0)
                    {
                        // The datagram is copied because the next receive overwrites buffer while
                        // the handler may still be reading this data.
                        var copy = GC.AllocateUninitializedArray<byte>(bytesReceived).AsMemory();
                        bufferMem.Slice(0, bytesReceived).CopyTo(copy);

                        // Prunes finished work on each datagram so the list holds only outstanding
                        // tasks. Example: with three pending, two now done and one new pending,
                        // two remain.
                        activeOperations.RemoveAll(static operation => operation.IsCompleted);

                        var incomingHandling = HandleIncomingMessage(
                            onReceive,
                            copy,
                            client.Client,
                            remoteAddress,
                            token);
                        // Work that finished synchronously is never tracked.
                        if (!incomingHandling.IsCompleted)
                        {
                            activeOperations.Add(incomingHandling);
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of token ends the loop. Any other
                    // OperationCanceledException reaches the general catch, and the loop goes on.
                    break;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "UdpReceiver failed to receive packet");
                }
            }
        }
        finally
        {
            // Waits for in-flight handlers and replies. Both tracked task kinds catch their own
            // exceptions, so this wait is not faulted by them.
            await Task.WhenAll(activeOperations).ConfigureAwait(false);
            _logger.LogInformation("UdpReceiver stopped");
        }
    }

    /// <summary>
    /// Calls the handler and, when its task has already succeeded, picks the reply without an extra
    /// async step. Pending or faulted tasks go to CompleteIncomingMessage. If the handler throws
    /// synchronously, the error is logged and the datagram is dropped.
    /// </summary>
    private Task HandleIncomingMessage(
        Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive,
        ReadOnlyMemory<byte> splicedBuffer,
        Socket socket,
        SocketAddress remoteAddress,
        CancellationToken stoppingToken)
    {
        Task<Acknowledgement> receiveTask;
        try
        {
            receiveTask = onReceive(splicedBuffer, stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UdpReceiver handler failed");
            return Task.CompletedTask;
        }

        if (receiveTask.IsCompletedSuccessfully)
        {
            var acknowledgement = receiveTask.Result;
            // A reply is sent only when the acknowledgement is non-null, acknowledged and carries
            // a non-empty message.
            return acknowledgement is { IsAcknowledged: true } && !string.IsNullOrEmpty(acknowledgement.Message)
                ? SendAcknowledgement(acknowledgement.Message, socket, CopySocketAddress(remoteAddress), stoppingToken)
                : Task.CompletedTask;
        }

        // The address is copied here, before the loop's next receive changes it.
        return CompleteIncomingMessage(receiveTask, socket, CopySocketAddress(remoteAddress), stoppingToken);
    }

    private async Task CompleteIncomingMessage(
        Task<Acknowledgement> receiveTask,
        Socket socket,
        SocketAddress remoteAddress,
        CancellationToken stoppingToken)
    {
        try
        {
            var acknowledgement = await receiveTask.ConfigureAwait(false);
            if (acknowledgement is { IsAcknowledged: true } && !string.IsNullOrEmpty(acknowledgement.Message))
            {
                await SendAcknowledgement(acknowledgement.Message, socket, remoteAddress, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UdpReceiver handler failed");
        }
    }

    private async Task SendAcknowledgement(string message, Socket socket, SocketAddress remoteAddress, CancellationToken stoppingToken)
    {
        var messageByteCount = Encoding.UTF8.GetByteCount(message);
        // The rented array can be longer than requested, so only replyByteCount bytes are sent.
        var replyBuffer = ArrayPool<byte>.Shared.Rent(messageByteCount);
        try
        {
            var replyByteCount = Encoding.UTF8.GetBytes(message.AsSpan(), replyBuffer.AsSpan());
            await socket
                .SendToAsync(new ReadOnlyMemory<byte>(replyBuffer, 0, replyByteCount), SocketFlags.None, remoteAddress, stoppingToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown is not an error and the datagram acknowledgement no longer has a caller.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UdpReceiver failed to send acknowledgement");
        }
        finally
        {
            // The buffer goes back to the pool only after the send has finished or failed.
            ArrayPool<byte>.Shared.Return(replyBuffer);
        }

    }

    /// <summary>
    /// Builds a separate SocketAddress with the same family and size and copies the used bytes into
    /// it, so later receives into source leave the copy unchanged.
    /// </summary>
    private static SocketAddress CopySocketAddress(SocketAddress source)
    {
        var copy = new SocketAddress(source.Family, source.Size);
        source.Buffer.Slice(0, source.Size).CopyTo(copy.Buffer);
        return copy;
    }

    
}
