/*
 * Appends log lines to a file, gated by the LogLevel property, and passes every exception on to
 * the base logger as well. All public entry points funnel into WriteInternal, which uses the stack
 * to find the method that called the logger and writes a line tagged with that method's type and
 * name. Each line opens, appends to and closes the file, and the writes are serialized by a
 * per-instance lock. Failures while writing are reported through the base class or to the console
 * instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Logging
{
    public class SimpleFileLogger : ElrolixClientLoggerBase, ILogger
    {
        private readonly string _filename;
        /// <summary>
        /// Per-instance lock, so it only serializes writes from this logger object; two loggers
        /// given the same filename are not coordinated with each other.
        /// </summary>
        private object _writerLock = new object();

        public LogLevel LogLevel { get; set; }

        public SimpleFileLogger(string filename, LogLevel logLevel, string elrolixApiKey)
            : base(elrolixApiKey)
        {
            _filename = filename;
            LogLevel = logLevel;
        }

        public void Log(string message)
        {
            if (LogLevel > LogLevel.Nothing)
            {
                // Log writes at any level above Nothing, unlike LogDebug, which needs Debug.
                WriteInternal(2, message);
            }
        }

        public void LogDebug(string message)
        {
            if (LogLevel >= LogLevel.Debug)
            {
                // Frame 2 skips WriteInternal (frame 0) and this method (frame 1), so the line is
                // tagged with whoever called LogDebug.
                WriteInternal(2, message);
            }
        }

        public override void LogException(Exception exception)
        {
            if (LogLevel >= LogLevel.Error)
            {
                WriteInternal(2, string.Format(CultureInfo.InvariantCulture, "Exception: {0}", exception.ToString()));
            }

            // The base logger is called whatever LogLevel is; only the file write depends on the
            // level.
            base.LogException(exception);
        }

        public override void LogException(Exception exception, List<string> tags, Dictionary<string, string> customData, string agentIdentifier)
        {
            if (LogLevel >= LogLevel.Error)
            {
                WriteInternal(2, string.Format(CultureInfo.InvariantCulture, "Exception: {0}", exception.ToString()));
            }

            base.LogException(exception, tags, customData, agentIdentifier);
        }

        /// <summary>
        /// callerFrame counts frames up from WriteInternal itself; every caller here passes 2,
        /// meaning the caller of the public logging method.
        /// </summary>
        private void WriteInternal(int callerFrame, string message)
        {
            try
            {
                var stackTrace = new StackTrace();
                // If the stack is shallower than callerFrame, the outermost frame is used instead,
                // so GetFrame is never given an index past the end.
                var frame = stackTrace.GetFrame(stackTrace.FrameCount > callerFrame ? callerFrame : stackTrace.FrameCount - 1);
                var method = frame.GetMethod();

                lock (_writerLock)
                {
                    using (var writer = new StreamWriter(_filename, true))
                    {
                        // Produces lines like "[dd/MM/yyyy HH:mm:ss.fff] TypeName:MethodName :
                        // message" in local time; the type part is empty when the method has no
                        // ReflectedType.
                        writer.WriteLine(string.Format(CultureInfo.CurrentCulture, "[{0}] {1}:{2} : {3}",
                                                          DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.CurrentCulture),
                                                          method.ReflectedType == null ? string.Empty : method.ReflectedType.Name,
                                                          method.Name,
                                                          message));
                        writer.Flush();
                        writer.Close();
                    }
                }
            }
            catch (IOException ex)
            {
                // A failed file write is handed to the base logger rather than retried, so the
                // message itself is lost.
                base.LogException(ex);                
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                //Can't log the error because this is being logged in batches and we've catch the unauthorized exception here. 
                Console.WriteLine(unauthorizedAccessException.ToString());
            }
            catch (Exception ex)
            {
                base.LogException(ex);
            }
        }
    }
}
