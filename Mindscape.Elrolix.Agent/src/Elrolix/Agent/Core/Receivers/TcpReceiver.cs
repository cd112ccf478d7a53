/*
 * Accepts TCP connections on a loopback endpoint and splits each connection's byte stream into
 * commands for onReceive. Listen runs the accept loop and starts a separate HandleClient task for
 * each connection, without awaiting it, so clients are served at the same time; the tasks share
 * only the callback and the token. HandleClient gathers reads in a 64 KiB buffer, takes the first
 * two bytes of each command as its total length, passes each complete command to
 * HandleIncomingMessage and shifts leftover bytes to the front. A positive acknowledgement is
 * written back to the client as UTF-8 text. On cancellation the listener stops and Listen waits
 * for every open connection task before it returns.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Core.Receivers;

public sealed class TcpReceiver(ILogger<TcpReceiver> logger)
{
    private readonly ILogger logger = logger;

    public async Task Listen(TcpConfig config, Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, CancellationToken token)
    {
        // Validation runs before any socket is created, so a non-loopback address throws before
        // the start message is logged.
        ReceiverEndpointPolicy.ValidateLoopback(config.ListeningAddress, nameof(config.ListeningAddress));
        logger.Log(LogLevel.Information, "TCP Receiver for {Purpose} is starting", config.Purpose);
        var ep = new IPEndPoint(config.ListeningAddress, config.ListeningPort);
        var listener = new TcpListener(ep);

        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start TCP Listener for {Purpose}", config.Purpose);
            // A failure to bind is logged and rethrown, so the caller sees it and the accept loop
            // never starts.
            throw;
        }

        logger.LogInformation("Listening Address: {ListeningAddress:l}", config.ListeningAddress);
        logger.LogInformation("Listening Port: {ListeningPort}", config.ListeningPort);

        var clientTasks = new List<Task>();

        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token makes the accept throw; the filtered catch swallows
                    // that, and the while condition then ends the loop.
                    var client = await listener.AcceptTcpClientAsync(token);
                    // Finished connection tasks are pruned on each accept, so the list holds only
                    // tasks that may still be running.
                    clientTasks.RemoveAll(task => task.IsCompleted);
                    clientTasks.Add(HandleClient(client, onReceive, token));
                }
                catch (Exception ex) when (token.IsCancellationRequested)
                {
                    // Cancellation was requested, so we're not going to blow up
                }
                catch (Exception ex)
                {
                    // Any other accept error is logged and the loop goes on accepting.
                    logger.LogError(ex, "TCP Receiver for {Purpose} encountered an exception", config.Purpose);
                }
            }
        }
        finally
        {
            listener.Stop();
            // The handlers watch the same token, so once it is cancelled their reads end and this
            // wait can finish.
            await Task.WhenAll(clientTasks);
        }
    }

    private async Task HandleClient(TcpClient client, Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, CancellationToken token)
    {
        using (client)
        {
            logger.Log(LogLevel.Information, "TCP Receiver received a connection from {Address}", client.Client.RemoteEndPoint?.ToString());
            //too small causes streaming issues, reading the stream can return mid packet
            var buffer = GC.AllocateArray<byte>(UInt16.MaxValue + 1, pinned: true);
            Memory<byte> bufferMem = MemoryMarshal.CreateFromPinnedArray(buffer, 0, buffer.Length);

            // A length of zero means that no header has been read yet for the command at the front
            // of the buffer.
            var expectedLength = 0;
            var bytesReceivedSoFar = 0;

            try
            {
                await using var stream = client.GetStream();

                // Each read fills only the unused tail of the buffer; the loop ends when ReadAsync
                // returns 0 because the client closed its side.
                while (await stream.ReadAsync(bufferMem.Slice(bytesReceivedSoFar), token) is var curr and not 0)
                {
                    bytesReceivedSoFar += curr;

                    // read the command length if we don't have one yet and both its bytes are here
                    if (expectedLength == 0 && bytesReceivedSoFar >= 2)
                    {
                        // For example, a first read of the three bytes 06 00 41 sets the length to
                        // 6, and the loop waits for three more bytes.
                        expectedLength = ReadCommandLength(bufferMem);
                    }

                    // if we have enough data, process the command and move the buffer along
                    while (bytesReceivedSoFar >= expectedLength && expectedLength != 0)
                    {
                        // The command is copied out because the shared buffer is overwritten by
                        // the shift below and by later reads.
                        var splicedBuffer = new byte[expectedLength].AsMemory();
                        bufferMem.Slice(0, expectedLength).CopyTo(splicedBuffer);
                        await HandleIncomingMessage(onReceive, splicedBuffer, stream, token);

                        if (bytesReceivedSoFar > expectedLength)
                        {
                            var start = expectedLength;
                            var end = bytesReceivedSoFar - start;
                            // For example, with 10 bytes held and a 6-byte command, bytes 6–9 move
                            // to 0–3, the count drops to 4, and the next header is read from them.
                            bufferMem.Slice(start, end).CopyTo(bufferMem);
                            bytesReceivedSoFar -= expectedLength;
                            // A single leftover byte cannot hold a header, so the length is reset
                            // and read after the next receive.
                            expectedLength = bytesReceivedSoFar >= 2 ? ReadCommandLength(bufferMem) : 0;
                        }
                        else
                        {
                            //buffer is now empty
                            bytesReceivedSoFar = 0;
                            expectedLength = 0;
                        }
                    }
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Cancellation was requested, so we're not going to blow up
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or IOException)
            {
                // The receiver shut down or closed the connection; do not tear down the receive loop.
            }
            catch (Exception ex)
            {
                // Other errors, such as a negative length from ReadCommandLength, are logged, and
                // the client is then disposed, which closes the connection.
                logger.LogError(ex, "TCP Receiver failed to receive packet");
            }
        }
    }

    private static int ReadCommandLength(Memory<byte> buffer)
    {
        // The short is read in the machine's byte order, so header values of 0x8000 and above come
        // out negative.
        var length = MemoryMarshal.Read<short>(buffer.Span);
        if (length < 0)
        {
            throw new InvalidDataException("Command length must not be negative.");
        }

        return length;
    }

    private static async Task HandleIncomingMessage(Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, ReadOnlyMemory<byte> splicedBuffer, NetworkStream stream, CancellationToken token)
    {
        // An empty command is dropped without calling onReceive.
        if (splicedBuffer.Length == 0)
        {
            return;
        }

        var ack = await onReceive(splicedBuffer, token);
        // A null or unacknowledged result sends nothing back, so the client gets no reply for that
        // command.
        if (ack?.IsAcknowledged == true)
        {
            // The reply is the bare UTF-8 bytes of the message, with no length prefix or
            // terminator.
            var outBytes = new byte[Encoding.UTF8.GetByteCount(ack.Message!)].AsMemory();
            Encoding.UTF8.GetBytes(ack.Message.AsSpan(), outBytes.Span);
            await stream.WriteAsync(outBytes, token);
        }
    }

    /// <summary>
    /// Purpose appears only in log messages, and ListeningAddress defaults to IPv4 loopback, which
    /// passes the check in Listen.
    /// </summary>
    public record TcpConfig
    {
        public string Purpose { get; init; } = "Unknown";
        public IPAddress ListeningAddress { get; init; } = IPAddress.Loopback;
        public int ListeningPort { get; init; }
    }
}
