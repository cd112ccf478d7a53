/*
 * Start creates the session folder and writes the configuration dump. It then opens profiler.log
 * and runs a UdpReceiver on a background thread that writes into it, and blocks on _ended. End
 * runs only once, guarded by _endCalled. It first disposes the receiver, which ends the thread's
 * blocking Execute, then joins the thread and closes profiler.log. Next it copies the agent logs
 * and sets _ended, which releases Start. So End must come from another thread, or from Dispose.
 */
using System;
using System.IO;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
    /// <summary>
    /// Records one diagnostics session into its folder: the agent's configuration, the profiler's
    /// log messages while the session runs, and the agent log files written during it. Start
    /// blocks until End, so whatever follows Start sees a finished session.
    /// </summary>
    public class LoggingSession : ILoggingSession
    {
        public const string ConfigurationFileName = "configuration.log";
        public const string ProfilerLogFileName = "profiler.log";
        public const string AgentLogsFolderName = "AgentLogs";

        private readonly string _sessionPath;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly IOutputLogger _outputLogger;
        /// <summary>
        /// Only End sets this event; Start waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim(false);

        private Profiler.UdpReceiver _profilerReceiver;
        private SessionFileWriter _profilerLog;
        private Thread _profilerThread;
        private DateTime _startedAt;
        /// <summary>
        /// An int, so Interlocked.Exchange can use it: 0 until End first runs, 1 after.
        /// </summary>
        private int _endCalled;

        public LoggingSession(string sessionId, string sessionPath, IAgentConfiguration agentConfiguration, IOutputLogger outputLogger)
        {
            SessionId = sessionId;
            _sessionPath = sessionPath;
            _agentConfiguration = agentConfiguration;
            _outputLogger = outputLogger;
        }

        public string SessionId { get; }

        public void Start()
        {
            // Captured first; CopyAgentLogs compares file LastWriteTime (local time) against it,
            // and so does this value.
            _startedAt = DateTime.Now;
            Directory.CreateDirectory(_sessionPath);
            _outputLogger?.WriteLine($"Recording diagnostics session {SessionId} to {_sessionPath}");

            // The StreamWriter appends, so reusing a session path adds to existing files instead
            // of replacing them.
            using (var configurationLog = new SessionFileWriter(Path.Combine(_sessionPath, ConfigurationFileName)))
            {
                _agentConfiguration.LogConfiguration(configurationLog);
            }

            _profilerLog = new SessionFileWriter(Path.Combine(_sessionPath, ProfilerLogFileName));
            _profilerReceiver = new Profiler.UdpReceiver(_profilerLog, _agentConfiguration);
            // A background thread does not keep the process alive if End never runs.
            _profilerThread = new Thread(ReceiveProfilerLogs) { IsBackground = true };
            _profilerThread.Start();

            // Returns only once End has copied the logs and set the event.
            _ended.Wait();
        }

        /// <summary>
        /// Only the first call records; later ones, e.g. from a timer and the host, do nothing.
        /// </summary>
        public void End()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and goes on.
            if (Interlocked.Exchange(ref _endCalled, 1) == 1)
            {
                return;
            }

            // Closing the receiver's socket ends its Execute loop, and only then can Join return.
            // Reversing these two would hang. The null checks cover an End that comes before Start
            // has created them.
            _profilerReceiver?.Dispose();
            _profilerThread?.Join();
            // Closed after Join, so the receiver thread can no longer write to it.
            _profilerLog?.Dispose();

            CopyAgentLogs();
            _outputLogger?.WriteLine($"Diagnostics session {SessionId} ended.");
            // Set last, so Start does not return before the agent logs are in the session folder.
            _ended.Set();
        }

        public void Dispose()
        {
            End();
        }

        /// <summary>
        /// Exceptions are caught here because an unhandled exception on any thread ends the
        /// process.
        /// </summary>
        private void ReceiveProfilerLogs()
        {
            try
            {
                _profilerReceiver.Execute();
            }
            catch (Exception ex)
            {
                _outputLogger?.WriteLine("Profiler log messages could not be received.");
                _outputLogger?.WriteException(ex);
            }
        }

        /// <summary>
        /// Log files last written since the session started; one that cannot be read is reported
        /// and skipped.
        /// </summary>
        private void CopyAgentLogs()
        {
            var logDirectory = new DirectoryInfo(_agentConfiguration.LogDirectoryPath);
            if (!logDirectory.Exists)
            {
                return;
            }

            var target = Directory.CreateDirectory(Path.Combine(_sessionPath, AgentLogsFolderName));
            foreach (var logFile in logDirectory.GetFiles())
            {
                // Only the last write time is checked, so a file written both before and during
                // the session is copied whole, including its earlier lines.
                if (logFile.LastWriteTime < _startedAt)
                {
                    continue;
                }

                try
                {
                    // Sharing ReadWrite and Delete lets the agent keep writing to, or remove, the
                    // file while it is being copied.
                    using var source = new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // File.Create overwrites an existing copy of the same name.
                    using var copy = File.Create(Path.Combine(target.FullName, logFile.Name));
                    source.CopyTo(copy);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _outputLogger?.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Appends lines to one file of the session, for the configuration dump and the profiler
        /// log.
        /// </summary>
        private sealed class SessionFileWriter : IOutputLogger, ILogger
        {
            private readonly StreamWriter _writer;
            /// <summary>
            /// The receiver thread writes to the same writer that other callers use; the lock
            /// serialises their lines. AutoFlush puts each line on disk as it is written.
            /// </summary>
            private readonly object _lock = new object();

            public SessionFileWriter(string path)
            {
                _writer = new StreamWriter(path, true) { AutoFlush = true };
            }

            public void Write(string value)
            {
                lock (_lock) _writer.Write(value);
            }

            public void WriteLine()
            {
                lock (_lock) _writer.WriteLine();
            }

            public void WriteLine(string value)
            {
                lock (_lock) _writer.WriteLine(value);
            }

            public void WriteLine(string format, params object[] values)
            {
                lock (_lock) _writer.WriteLine(format, values);
            }

            public void WriteException(Exception exception)
            {
                // Unlike the console, the file always gets the full exception text with its stack
                // trace.
                WriteLine(exception.ToString());
            }

            /// <summary>
            /// All ILogger levels become plain lines, with debug messages not marked apart.
            /// </summary>
            public void Log(string message)
            {
                WriteLine(message);
            }

            public void LogDebug(string message)
            {
                WriteLine(message);
            }

            public void LogException(Exception exception)
            {
                WriteException(exception);
            }

            public void Dispose()
            {
                // Disposing under the lock lets any write already in progress finish first.
                lock (_lock) _writer.Dispose();
            }
        }
    }
}
