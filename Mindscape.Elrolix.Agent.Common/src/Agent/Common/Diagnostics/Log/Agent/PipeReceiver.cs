/*
 * Accepts pipe clients one after another. Execute creates a new inbound, message-mode server
 * instance on the same name, blocks until a client connects, runs a PipeClientWorker for it on its
 * own thread, and loops for the next. Dispose clears the loop flag and closes and disposes every
 * worker recorded so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;

public class PipeReceiver : ILoggingTraceReceiver, IDisposable
{
    private const int BufferSize = 8192;

    private readonly string _pipeName;

    private readonly bool _rawMode;

    private readonly bool _recordMode;

    private readonly IOutputLogger _outputLogger;

    private bool _running;

    private readonly List<PipeClientWorker> _clients = new List<PipeClientWorker>();

    public PipeReceiver(string pipeName, bool rawMode, bool recordMode, IOutputLogger outputLogger)
    {
        _pipeName = pipeName;
        _rawMode = rawMode;
        _recordMode = recordMode;
        _outputLogger = outputLogger;
    }

    public void Execute(CancellationToken token)
    {
        var recordingOutputFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings");
        _running = true;
        while (_running)
        {
            // Passing -1 as the instance limit allows as many server instances of this name as the
            // system permits, so each connected client keeps its own instance while a new one
            // waits.
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.In, -1, PipeTransmissionMode.Message, PipeOptions.None, BufferSize, BufferSize);
            pipe.WaitForConnection();
            var worker = new PipeClientWorker(pipe, _rawMode, _recordMode, recordingOutputFolder, _outputLogger);
            _clients.Add(worker);
            _outputLogger?.WriteLine("Pipe client connected");

            new Thread(() =>
            {
                try
                {
                    // Disposing the worker's pipe from Dispose can end a blocked read with these
                    // two exceptions, which end the thread quietly.
                    worker.Execute(token);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (IOException)
                {
                }
            }).Start();
        }
    }

    public void Dispose()
    {
        _running = false;
        foreach (var pipeClientWorker in _clients)
        {
            pipeClientWorker.Close();
            pipeClientWorker.Dispose();
        }
    }
}
