using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;

namespace Mindscape.Elrolix.Agent.Receivers
{
    /// <summary>
    /// Worker server that will receive incomming traces via memory mapped files
    /// read the contents and push into the queue for further processing
    /// </summary>
    public class CommandStreamProcessingWorker
    {
        private const string LogKey = "File IPC Worker";

        /// <summary>
        ///  Idle time before checking if process has exited
        /// </summary>
        private const int IDLE_THRESHOLD = 10;

        /// <summary>
        /// Each data block is 32 KB and a file holds 2048 of them, so FileSize is 32768 * 2048 =
        /// 67,108,864 bytes (64 MB).
        /// </summary>
        private const int BlockSize = 32*1024;
        private const int DataBlockCount = 2048;
        private const int FileSize = BlockSize * DataBlockCount;

        /// <summary>
        /// Memory map segment for details around the number of entries we have in the file
        /// </summary>
        private const int WritePositionOffset = 279;

        /// <summary>
        /// Memory map segment for the number of entries we have read (to check if work left in the file)
        /// </summary>
        private const int ReadPositionOffset = 283;

        /// <summary>
        /// Payloads read from the map are pushed here; one block becomes at most one queue entry.
        /// </summary>
        private readonly IProcessingQueue<byte[]> _queue;
        private readonly CancellationToken _token;
        private readonly IAgentLogger _logger;

        private readonly string _processFolder;
        private readonly int _processId;
        private readonly int _maximumFileAge;

        /// <summary>
        /// Represents the current working memory-mapped file
        /// </summary>
        private MemoryMappedFile _currentWorkingMap;

        /// <summary>
        /// Buffer used when reading data off the map
        /// </summary>
        private byte[] _readBuffer = new byte[BlockSize];

        /// <summary>
        /// Time of the last payload or successful process check; idle time is measured from here.
        /// </summary>
        private DateTime _lastTouch;
        
        /// <summary>
        /// Once set, the next empty read closes the current file instead of waiting for more
        /// blocks.
        /// </summary>
        private bool _processEnded;

        /// <summary>
        /// Indicates whether this processing task has completed
        /// </summary>
        public bool Completed = false;

        /// <summary>
        /// Event to count the number of bytes that have been read
        /// </summary>
        public event EventHandler<int> DataReceived;

        /// <summary>
        /// processFolder is expected to hold only this process's map files; maximumFileAge is in
        /// minutes.
        /// </summary>
        public CommandStreamProcessingWorker(int processId, string processFolder, int maximumFileAge, IProcessingQueue<byte[]> queue, CancellationToken token, IAgentLogger logger)
        {
            _processId = processId;
            _queue = queue;
            _token = token;
            _processFolder = processFolder;
            _logger = logger;
            _maximumFileAge = maximumFileAge;
        }

        /// <summary>
        /// Main execution logic. This method will handle processing of files until a process is killed
        /// or shutdown (_token).  
        /// </summary>
        public void Execute()
        {
            // Reset so callers polling Completed see false while the loop runs.
            Completed = false;

            MemoryMappedViewAccessor view = null;
            string currentWorkingFile = null;

            // The loop also stops when the folder is gone, empty, or holds only files that are too
            // old.
            while (!_token.IsCancellationRequested)
            {
                if (_currentWorkingMap == null)
                {
                    try
                    {
                        // Ordering by name makes files be consumed in name order, so names must
                        // sort in write order.
                        var files = Directory.GetFiles(_processFolder)
                                             .OrderBy(f => f)
                                             .ToList();

                        if (files == null || files.Count == 0)
                        {
                            break;
                        }

                        string fileToProcess = null;

                        for (var i = 0; i < files.Count; i++)
                        {
                            // Age is rounded to whole minutes, so a file 9.4 minutes old counts as
                            // 9 against a limit of 10.
                            var fileAge = Math.Round(DateTime.UtcNow.Subtract(File.GetLastWriteTimeUtc(files[i])).TotalMinutes, 0);
                            
                            if (fileAge < _maximumFileAge)
                            {
                                fileToProcess = files[i];
                                break;
                            }

                            _logger.Log(LogKey,
                                        LogLevel.Debug,
                                        $"Ignoring {files[i]} as it is older ({fileAge} minutes) than the maximum file age ({_maximumFileAge} minutes)");

                            // Stale files are deleted as they are skipped so the next scan does
                            // not see them again.
                            Remove(files[i]);
                        }

                        if (fileToProcess == null)
                        {
                            break;
                        }

                        currentWorkingFile = fileToProcess;
                        // view stays null if CreateOrOpenMap returns null, and TryReadNextSegment
                        // would then fail on it.
                        view = CreateOrOpenMap(currentWorkingFile);
                        _lastTouch = DateTime.UtcNow;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        break;
                    }
                }

                // A null result means the file is not finished but no new block has been written
                // yet.
                var result = TryReadNextSegment(view);

                if (result != null)
                {
                    if (result.Payload != null)
                    {
                        // The first two bytes of a payload hold its length; this is the value
                        // reported to DataReceived.
                        var size = BitConverter.ToInt16(result.Payload, 0);

                        DataReceived?.Invoke(this, size);
                        _queue.Enqueue(result.Payload);
                        _lastTouch = DateTime.UtcNow;
                    }

                    if (result.IsEndOfFile)
                    {
                        // Close deletes the file and clears _currentWorkingMap, so the next pass
                        // picks the next file.
                        Close(currentWorkingFile, view);
                    }
                }
                else
                {
                    if (_processEnded)
                    {
                        Close(currentWorkingFile, view);
                    }

                    // Only after 10 idle seconds is the producing process looked up, to keep the
                    // polling cheap.
                    if ((DateTime.UtcNow - _lastTouch).TotalSeconds >= IDLE_THRESHOLD)
                    {
                        // time to check if the process is still around
                        try
                        {
                            // GetProcessById throws ArgumentException when no process has that id,
                            // which marks the producer as gone.
                            var p = Process.GetProcessById(_processId);
                            _lastTouch = DateTime.UtcNow;
                        }
                        catch (ArgumentException)
                        {
                            _processEnded = true;
                            Close(currentWorkingFile, view);
                        }
                    }
                }
                // IDLE_THRESHOLD doubles as a 10 ms poll delay here, whereas the idle check above
                // treats it as seconds.
                Thread.Sleep(IDLE_THRESHOLD);
            }

            Completed = true;
        }

        /// <summary>
        /// Closes the current memory map and view accessor
        /// </summary>
        /// <param name="currentWorkingFile"></param>
        /// <param name="view"></param>
        private void Close(string currentWorkingFile, MemoryMappedViewAccessor view)
        {
            // The view must be released before the map and the file so the delete below is not
            // blocked by open handles.
            view.Dispose();
            _currentWorkingMap?.Dispose();
            _currentWorkingMap = null;
            // A short pause gives the producer time to release its own handle before the delete.
            Thread.Sleep(IDLE_THRESHOLD);
            Remove(currentWorkingFile);
        }

        /// <summary>
        /// Removes the given file
        /// </summary>
        /// <param name="currentWorkingFile"></param>
        private void Remove(string currentWorkingFile)
        {
            try
            {
                // A failed delete is ignored; the file is left for a later scan, where the age
                // check may remove it.
                File.Delete(currentWorkingFile);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Read the next segment in the memory map
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        private DataBlockReadResult TryReadNextSegment(MemoryMappedViewAccessor view)
        {
            // Both counters are Int32 values in the shared header and count blocks, not bytes.
            var numberOfBlocksWritten = view.ReadInt32(WritePositionOffset);
            var numberOfBlocksRead = view.ReadInt32(ReadPositionOffset);

            // Nothing more to read here (or the read position is out of range), bounce
            if (numberOfBlocksRead < 0 || numberOfBlocksRead >= DataBlockCount)
            {
                return new DataBlockReadResult { IsEndOfFile = true };
            }

            if (numberOfBlocksRead < numberOfBlocksWritten)
            {
                var result = new DataBlockReadResult();

                // Block n starts at byte n * 32768, so block 0 overlaps the header counters at
                // offsets 279 and 283.
                view.ReadArray(numberOfBlocksRead * BlockSize, _readBuffer, 0, BlockSize);

                var size = BitConverter.ToInt16(_readBuffer, 0);

                // A length of zero or less yields no payload, but the block is still counted as
                // read so the reader moves on.
                if (size > 0)
                {
                    result.Payload = new byte[size];
                    Array.Copy(_readBuffer, 0, result.Payload, 0, size);
                }
                
                numberOfBlocksRead = numberOfBlocksRead + 1;
                // The read count is written back into the map, so a reopened map resumes after the
                // last consumed block.
                view.Write(ReadPositionOffset, numberOfBlocksRead);

                if (numberOfBlocksRead == DataBlockCount)
                {
                    result.IsEndOfFile = true;
                }

                return result;
            }

            // were not to the end and nothing more to read
            return null;
        }
        
        private MemoryMappedViewAccessor CreateOrOpenMap(string filePath)
        {
            // The map name is the process id plus the file name without its extension, so the
            // producer's live map can be found by name.
            var mapName = $"{_processId}:{Path.GetFileNameWithoutExtension(filePath)}";
            _currentWorkingMap = null;

            try
            {
                // If the producer still has the map open, it is shared through its name rather
                // than the file.
                _currentWorkingMap = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.ReadWrite);
                _logger.Log(LogKey, LogLevel.Verbose, "Opening active memory map " + mapName);
            }
            catch (FileNotFoundException fnfe)
            {
                // With no live map, the file itself is mapped; the FileStream is owned by the map
                // because leaveOpen is false.
                _currentWorkingMap = MemoryMappedFile.CreateFromFile(new FileStream(filePath,
                                                                                    FileMode.Open,
                                                                                    FileAccess.ReadWrite,
                                                                                    FileShare.ReadWrite),
                                                                     mapName,
                                                                     FileSize,
                                                                     MemoryMappedFileAccess.ReadWrite,
                                                                     HandleInheritability.None,
                                                                     false);

                _logger.Log(LogKey, LogLevel.Verbose, "Opening inactive memory map " + mapName);
            }

            return _currentWorkingMap?.CreateViewAccessor(0, FileSize, MemoryMappedFileAccess.ReadWrite);
        }
    }
}
