using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Receivers
{
    /// <summary>
    /// The FileTraceReceiver is the default, cross platform mechanism for receiving trace commands. 
    /// It is able to receive trace commands from the profiler, and its primary mode of operation 
    /// is by monitoring for the creation of packet files on disk which should be readable for the 
    /// constituent data.
    /// </summary>
    public class FileTraceReceiver : TraceReceiverBase, ITraceReceiver, IDisposable
    {
        /// <summary>
        /// This key tags every log entry this receiver writes.
        /// </summary>
        private const string LogKey = "File IPC Receiver";
        private readonly string _commandStreamFilePath;
        private readonly int _maximumFileAge = 0;

        private readonly Dictionary<string, CommandStreamProcessingWorker> _workers = new Dictionary<string, CommandStreamProcessingWorker>();

        public FileTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token)
            : base(queue, logger, token)
        {
            _commandStreamFilePath = configuration.ProfilerCommandStreamFilePath;
            _maximumFileAge = configuration.FileReceiverMaximumFileAge;
        }

        /// <summary>
        /// Perpetually loops checking for the existence of new stream files 
        /// that match the files naming criteria
        /// </summary>
        public void Execute()
        {
            if (!Directory.Exists(_commandStreamFilePath))
            {
                Directory.CreateDirectory(_commandStreamFilePath);
            }

            while (!_token.IsCancellationRequested)
            {
                // Cleanup completed workers
                var completedWorkers = _workers.Where(w => w.Value.Completed).ToList();

                foreach (var w in completedWorkers)
                {
                    try
                    {
                        // A folder is removed from _workers only after its delete succeeds. A
                        // failed delete keeps the entry, so the next pass retries it and the
                        // folder is not handed to a new worker.
                        Directory.Delete(w.Key, true);
                        _workers.Remove(w.Key);
                    }
                    catch (IOException)
                    {
                        // Looks like the file has already been deleted, but don't throw about it
                    }
                }

                // Look for new worker files and add new workers
                var folderCandidates = Directory.GetDirectories(_commandStreamFilePath);
                
                foreach (var folder in folderCandidates)
                {
                    // Split is capped at two parts, so a machine name that itself contains '-'
                    // stays whole: "42-my-box" gives pid 42 and machine "my-box".
                    var packetInfo = Path.GetFileNameWithoutExtension(folder).Split(new char[] { '-' }, 2);
                    int pid = 0;

                    // A failed parse leaves pid at 0, which the pid > 0 test then rejects.
                    int.TryParse(packetInfo[0], out pid);

                    var machine = "";

                    if (packetInfo.Length == 2)
                    {
                        machine = packetInfo[1];
                    }

                    // Only folders named "<pid>-<machine>" whose machine part equals this host's
                    // name and whose pid parses above zero get a worker. For "1234-host", pid is
                    // 1234 and machine is "host". A folder with no '-' leaves machine empty, so it
                    // is never picked up.
                    if (machine == System.Net.Dns.GetHostName() && pid > 0)
                    {
                        if (!_workers.ContainsKey(folder))
                        {
                            _logger.Log(LogKey, LogLevel.Info, "Receiver is now monitoring " + folder);
                            var w = new CommandStreamProcessingWorker(pid, folder, _maximumFileAge, _queue, _token, _logger);
                            w.DataReceived += (object sender, int bytesReceived) =>
                            {
                                // These counters are updated from each worker's own thread, not
                                // from this loop.
                                _packetsReceived++;
                                _bytesReceived += bytesReceived;
                            };

                            _workers.Add(folder, w);

                            // Each worker runs on its own thread, and this loop does not hold the
                            // thread.
                            new Thread(w.Execute).Start();
                        }
                    }
                }
                // The short sleep keeps the poll loop from spinning a core at full speed.
                Thread.Sleep(10);
            }
        }
        #region IDisposable Members

        public void Dispose()
        {

        }
        #endregion
    }

    public class DataBlockReadResult
    {
        public byte[] Payload { get; set; }
        public bool IsEndOfFile { get; set; }
    }
}
