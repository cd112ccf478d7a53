/*
 * Shared pipeline for the tail receivers. A subclass passes each raw payload from its transport to
 * HandlePayload, which prints it in raw mode, splits a batch into its sub-commands and queues
 * every command payload. ProcessQueue, started by the subclass on another task, dequeues, parses
 * and prints each payload, records it per process in record mode and passes parsed commands to
 * OnCommandRecieved. Dispose disposes the output logger, so this object owns the logger it is
 * given.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Utilities;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;

public abstract class LoggingReceiverBase : IDisposable
{
    protected const int BATCH_STARTING_OFFSET = 13;
    private readonly IOutputLogger _outputLogger;

    private readonly string _recordingOutputFolder;

    /// <summary>
    /// Filled by the receive thread and emptied by ProcessQueue on another task.
    /// </summary>
    private readonly ConcurrentQueue<ReadOnlyMemory<byte>> queue = new();

    private readonly bool _rawMode;

    private readonly bool _recordMode;

    private volatile bool _processing;

    protected LoggingReceiverBase(string recordingOutputFolder, IOutputLogger logger, bool rawMode, bool recordMode)
    {
        _recordingOutputFolder = recordingOutputFolder;
        _outputLogger = logger;
        _rawMode = rawMode;
        _recordMode = recordMode;
    }

    protected IOutputLogger Logger => _outputLogger;

    protected void InitializeRecording()
    {
        if (_recordMode)
        {
            if (!Directory.Exists(_recordingOutputFolder))
            {
                Directory.CreateDirectory(_recordingOutputFolder);
            }
            Logger?.WriteLine("Recording output folder:");
            Logger?.WriteLine($"    {_recordingOutputFolder}");
            Logger?.WriteLine();
        }
    }

    public async Task ProcessQueue(string filePath, CancellationToken token)
    {
        _processing = true;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // An empty queue is polled once a second. Cancelling during the delay makes
                // Task.Delay throw, which the catch reports and rethrows, so the clear after the
                // loop runs only when cancellation is seen at the loop check.
                if (!queue.TryDequeue(out var payload))
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                    continue;
                }

                DecodePayload(payload.Span);

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    var command = CommandParser.Parse(payload.Span);
                    // The dump line holds the payload as a JSON array of byte values, as command
                    // files do, followed by the parsed command on the next line.
                    await File.AppendAllLinesAsync(filePath, new[] { $"┌{string.Empty,42}{JsonSerializer.Serialize(payload.ToArray().ToList())}", "└" + (command?.ToString() ?? "returned null") }, token);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Cleared before rethrowing so Dispose does not wait on a queue that is no longer
                // drained.
                _processing = false;
                throw;
            }
        }
        queue.Clear();
        _processing = false;
    }

    protected void HandlePayload(byte[] payload, CancellationToken token)
    {
        if (_rawMode)
        {
            Logger?.WriteLine("[{0}][{1}b]: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), payload.Length, ReceiverUtils.PrintRawPayload(payload));
        }

        // Byte 2 tells a batch from a single command, so the payload needs at least three bytes;
        // any non-batch payload is queued whole.
        if (payload[2] == (byte)CommandType.Batch)
        {
            var batchCommand = new BatchedCommand(payload);
            var offset = BATCH_STARTING_OFFSET;

            Logger?.WriteLine("[{0}]: Batch {1} received with {2} commands, full size including batch command headers: {3} bytes", DateTime.Now.ToString("HH:mm:ss.fff"), batchCommand.Counter, batchCommand.CommandCount, payload.Length);

            for (int i = 0; i < batchCommand.CommandCount; i++)
            {
                if (batchCommand.Payload.Length - offset < 2)
                {
                    break;
                }

                // Each entry starts with a two-byte size in the machine's byte order, and that
                // size counts those two bytes too, since both the slice and the advance begin at
                // the size field. With a 33-byte Payload holding two entries of size 10, the
                // slices are bytes 13–22 and 23–32 and offset ends at 33.
                var size = BitConverter.ToInt16(batchCommand.Payload.Span.Slice(offset, 2));

                // A size of zero or less stops the split, and so does a size running past the end;
                // raw values of 32768 and up read as negative shorts and count as zero or less.
                if (size > 0 && size <= batchCommand.Payload.Length - offset)
                {
                    queue.Enqueue(batchCommand.Payload.Slice(offset, size));
                }
                else
                {
                    Logger?.WriteLine("[{0}]: Invalid packet in batch: {1}", DateTime.Now.ToString("HH:mm:ss.fff"), ByteUtils.GetHexValue(batchCommand.Payload.Slice(offset, batchCommand.Payload.Length - offset).ToArray()));
                    break;
                }

                offset += size;
            }

            // Any early stop leaves offset short of the Payload length: a second size of 12 in the
            // example above stops at 23 and reports 33 against 23, while the first entry stays
            // queued.
            if (offset != batchCommand.Payload.Length)
            {
                Logger?.WriteLine("[{0}]: We missed part of a batch, expected: {1}, actual {2}", DateTime.Now.ToString("HH:mm:ss.fff"), batchCommand.Payload.Length, offset);
                return;
            }
            return;
        }

        queue.Enqueue(payload);
    }

    private void DecodePayload(ReadOnlySpan<byte> payload)
    {
        var command = CommandParser.Parse(payload);

        if (command == null)
        {
            if (!_rawMode) Logger?.WriteLine("[{0}][{1}b]: Invalid call, payload was {2}", DateTime.Now.ToString("HH:mm:ss.fff"), payload.Length, ReceiverUtils.PrintRawPayload(payload));
            return;
        }
        // Recording happens for every parsed command, before the hook, whatever the raw flag.
        RecordActivity(command.ProcessId, payload);
        if (!_rawMode)
        {
            Logger?.WriteLine("[{0}][{1}b]: {2}", DateTime.Now.ToString("HH:mm:ss.fff"), payload.Length, command.ToString());
        }
        OnCommandRecieved(command);
    }

    protected virtual void OnCommandRecieved(ICommand command) { }

    protected void RecordActivity(int processId, ReadOnlySpan<byte> payload)
    {
        if (_recordMode)
        {
            // Payloads go to a subfolder named by process id, in a file named by local time to the
            // minute, so a new file starts each minute; payloads are appended with no separator.
            var processPath = Path.Combine(_recordingOutputFolder, processId.ToString());
            if (!Directory.Exists(processPath))
            {
                Directory.CreateDirectory(processPath);
            }
            var file = DateTime.Now.ToString("yyyy-MM-dd-HH-mm") + ".command";
            // OpenWrite opens an existing file at its start, so the seek to the end is what makes
            // this an append.
            using var outputFile = File.OpenWrite(Path.Combine(processPath, file));
            outputFile.Seek(0, SeekOrigin.End);
            outputFile.Write(payload);
            outputFile.Flush();
            outputFile.Close();
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Blocks until the queue is drained, which only happens if ProcessQueue is still running.
    /// Otherwise this returns without waiting.
    /// </summary>
    public virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            while (!queue.IsEmpty && _processing)
            {
                Thread.Sleep(100);
            }

            _outputLogger?.Dispose();
        }
    }
}
