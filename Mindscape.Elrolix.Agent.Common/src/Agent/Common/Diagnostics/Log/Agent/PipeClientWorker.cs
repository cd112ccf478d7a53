/*
 * Serves one connected pipe client. Execute starts the inherited queue processing, then reads the
 * pipe in a loop and hands each read to HandlePayload. The loop runs until the client disconnects
 * or Close clears the run flag, and then the pipe is closed.
 */
using System;
using System.IO.Pipes;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;

public class PipeClientWorker : LoggingReceiverBase, IDisposable
{
    private const int BufferSize = 65536;

    private readonly NamedPipeServerStream _pipe;

    private bool _running;

    private byte[] _receiveBuffer = new byte[BufferSize];

    public PipeClientWorker(NamedPipeServerStream pipe, bool rawMode, bool recordMode, string outputFolder, IOutputLogger outputLogger) :
        base(outputFolder, outputLogger, rawMode, recordMode)
    {
        _pipe = pipe;
    }

    public void Execute(CancellationToken token)
    {
        _running = true;

        InitializeRecording();

        // As for UDP and files, the queue drain that decodes and prints the commands runs without a
        // dump file and is not awaited.
        _ = ProcessQueue(string.Empty, token);

        while (_running)
        {
            if (!_pipe.IsConnected)
            {
                Logger?.WriteLine("Client has disconnected");
                break;
            }

            var read = _pipe.Read(_receiveBuffer, 0, BufferSize);

            if (read == 0)
            {
                Thread.Sleep(100);
                continue;
            }

            // The bytes are copied out because the next read reuses the receive buffer while the
            // queued payload may still be waiting.
            var received = new byte[read];
            Array.Copy(_receiveBuffer, 0, received, 0 , read);

            HandlePayload(received, token);
        }

        Logger?.WriteLine("Pipe is closing");
        _pipe.Close();
    }

    public void Close()
    {
        _running = false;
    }

    /// <summary>
    /// Hides the base Dispose, and because the class lists IDisposable again it also answers
    /// IDisposable calls. It only disposes the pipe, leaving undisposed the logger that
    /// PipeReceiver shares across workers.
    /// </summary>
    public new void Dispose()
    {
        _pipe.Dispose();
    }
}
