/*
 * Serves one named pipe client at a time and hands each read to the caller's onReceive callback as
 * its own copy. Acknowledged results are written back to the client as UTF-8. Listen runs until
 * cancellation or an error and returns rather than throwing.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Core.Receivers;

public sealed class PipeReceiver
{
    private readonly ILogger<PipeReceiver> logger;

    public record PipeConfig(string PipeName)
    {
        public string Purpose { get; set; } = "Unknown";
    }
    
    public PipeReceiver(ILogger<PipeReceiver> logger)
    {
        this.logger = logger;
    }

    public async Task Listen(
        PipeConfig config,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement?>> onReceive,
        CancellationToken token)
    {
        logger.LogInformation("Pipe Receiver for {Purpose} is starting", config.Purpose);
        try
        {
            // A limit of one instance means a second client cannot connect while one is attached;
            // byte mode keeps no message boundaries, so one read may hold part of a write or
            // several writes.
            var pipeServer = new NamedPipeServerStream(
                config.PipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            // We want to keep listening until our application closes
            await using (pipeServer)
            {
                await pipeServer.WaitForConnectionAsync(token);
                
                logger.LogInformation("Pipe Receiver is listening on {PipeName}", config.PipeName);
                
                // A single read returns at most 65536 bytes, so larger payloads reach the callback
                // over several reads.
                var buffer = GC.AllocateArray<byte>(64 * 1024, pinned: true);
                Memory<byte> bufferMem = MemoryMarshal.CreateFromPinnedArray(buffer, 0, buffer.Length);

                while (!token.IsCancellationRequested)
                {
                    var bytesRead = await pipeServer.ReadAsync(bufferMem, token);
                    if (bytesRead > 0)
                    {
                        // The buffer is reused by the next read, so each message is copied into
                        // its own array first; a 100-byte read yields a 100-byte array.
                        var receivedMessageMem = new byte[bytesRead].AsMemory();
                        bufferMem.Slice(0, bytesRead).CopyTo(receivedMessageMem);

                        // Process the message without closing the pipe
                        await HandleIncomingMessage(onReceive, receivedMessageMem, pipeServer, token);
                    }
                    else
                    {
                        // A zero-byte read means the client closed; disconnecting frees the single
                        // instance so the same stream can accept the next client.
                        pipeServer.Disconnect();
                        await pipeServer.WaitForConnectionAsync(token);
                    }
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // it's time to stop, no-op
        }
        catch (Exception ex)
        {
            // Reached for any failure not caused by cancellation, including ones after a client
            // connected, and Listen then returns.
            logger.LogError(ex, "PipeReceiver failed to start");
        }
    }

    private static async Task HandleIncomingMessage(
        Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement?>> onReceive,
        ReadOnlyMemory<byte> receivedMessage,
        Stream pipeServer,
        CancellationToken token)
    {
        // Process the message
        var response = await onReceive(receivedMessage, token);
            
        // Send response back
        if (response?.IsAcknowledged == true)
        {
            byte[] responseBytes = Encoding.UTF8.GetBytes(response.Message);
            await pipeServer.WriteAsync(responseBytes, token);
        }
    }
}
