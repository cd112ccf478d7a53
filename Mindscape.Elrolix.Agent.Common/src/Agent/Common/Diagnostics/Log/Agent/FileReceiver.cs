using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;

/// <summary>
/// Tails the profiler's command stream files: folders named "&lt;pid&gt;-&lt;machine&gt;" under the
/// stream path, each holding files of 32 KB blocks whose header counts the blocks written. Each
/// block starts with its command's 2-byte length. The files are only read, so the agent consuming
/// the same files is not disturbed.
/// </summary>
public class FileReceiver : LoggingReceiverBase, ILoggingTraceReceiver
{
    /// <summary>
    /// The layout the agent's CommandStreamProcessingWorker reads.
    /// </summary>
    private const int BlockSize = 32 * 1024;
    private const int DataBlockCount = 2048;
    private const int WritePositionOffset = 279;

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly string _commandStreamFilePath;

    /// <summary>
    /// Blocks already passed on, per file; files that disappear are forgotten.
    /// </summary>
    private readonly Dictionary<string, int> _blocksSeen = new Dictionary<string, int>();

    private bool _running = true;

    public FileReceiver(string filePath, bool rawMode, bool recordMode, IOutputLogger outputLogger) :
        base(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recordings"), outputLogger, rawMode, recordMode)
    {
        _commandStreamFilePath = filePath;
    }

    public void Execute(CancellationToken token)
    {
        InitializeRecording();

        // As for UDP, the queue drain runs without a dump file and is not awaited.
        _ = ProcessQueue(string.Empty, token);

        while (_running && !token.IsCancellationRequested)
        {
            ReadNewBlocks(token);
            Thread.Sleep(PollInterval);
        }
    }

    /// <summary>
    /// Only folders of this machine with a positive pid are read, as the agent does. Files are
    /// taken in name order, which is their write order.
    /// </summary>
    private void ReadNewBlocks(CancellationToken token)
    {
        if (!Directory.Exists(_commandStreamFilePath))
        {
            return;
        }

        var present = new HashSet<string>();
        foreach (var folder in Directory.GetDirectories(_commandStreamFilePath))
        {
            var folderInfo = Path.GetFileName(folder).Split('-', 2);
            if (folderInfo.Length != 2 || folderInfo[1] != Dns.GetHostName() || !int.TryParse(folderInfo[0], out var pid) || pid <= 0)
            {
                continue;
            }

            try
            {
                foreach (var file in Directory.GetFiles(folder).OrderBy(f => f))
                {
                    present.Add(file);
                    ReadFile(file, token);
                }
            }
            catch (IOException)
            {
                // The agent deletes folders and files once consumed; what is gone is skipped.
            }
        }

        foreach (var gone in _blocksSeen.Keys.Where(file => !present.Contains(file)).ToList())
        {
            _blocksSeen.Remove(gone);
        }
    }

    private void ReadFile(string file, CancellationToken token)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var header = new byte[sizeof(int)];
        stream.Position = WritePositionOffset;
        stream.ReadExactly(header);
        var blocksWritten = Math.Min(BitConverter.ToInt32(header), DataBlockCount);

        _blocksSeen.TryGetValue(file, out var blocksSeen);
        var block = new byte[BlockSize];
        while (blocksSeen < blocksWritten)
        {
            stream.Position = (long)blocksSeen * BlockSize;
            stream.ReadExactly(block);
            _blocksSeen[file] = ++blocksSeen;

            // A block with no length carries nothing, as for the agent.
            var size = BitConverter.ToInt16(block, 0);
            if (size > 0)
            {
                HandlePayload(block[..size], token);
            }
        }
    }

    public override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _running = false;
        }
        base.Dispose(disposing);
    }
}
