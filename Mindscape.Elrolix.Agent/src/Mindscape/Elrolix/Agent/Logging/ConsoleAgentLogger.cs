/*
 * Writes agent log messages to standard output, filtered by a level that can be changed at any
 * time. Each line carries a timestamp and the type and method name of the code that called the
 * logger. Tags and custom data build up through AddTag, AddCustomData and the AgentId setter.
 * LogException passes them, with the agent id, to the base class along with the exception.
 */
namespace Mindscape.Elrolix.Agent.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using Mindscape.Elrolix.Agent.Common.Logging;

    public class ConsoleAgentLogger : ElrolixClientLoggerBase, IAgentLogger
    {
        /// <summary>
        /// Keys are unique: AddCustomData overwrites an existing value instead of adding a second
        /// one.
        /// </summary>
        private readonly Dictionary<string, string> _customData;
        private readonly List<string> _tags;
        private string _agentId;

        public ConsoleAgentLogger(LogLevel logLevel = LogLevel.Verbose, string elrolixApiKey = null) : base(elrolixApiKey)
        {
            LogLevel = logLevel;
            _customData = new Dictionary<string, string>();
            _tags = new List<string>();
         }

        public LogLevel LogLevel { get; set; }

        public string AgentId
        {
            set
            {
                _agentId = value;
                // Setting the agent id also records it as a tag, so exceptions carry it both as
                // the id and among the tags.
                AddTag(value);
            }
        }

        public void Log(string message)
        {
            // Untagged messages are written at any level except Nothing.
            if (LogLevel > LogLevel.Nothing)
            {
                // Frame 2 names the caller of this method: frame 0 is WriteInternal, frame 1 is
                // this Log and frame 2 is the code that called it.
                WriteInternal(2, message);
            }
        }

        public void LogDebug(string message)
        {
            if (LogLevel >= LogLevel.Verbose)
            {
                WriteInternal(2, message);
            }
        }
        
        /// <summary>
        /// The exception text goes to the console only at Info or higher, but the exception is
        /// forwarded to the base at every level.
        /// </summary>
        public override void LogException(Exception exception)
        {
            if (LogLevel >= LogLevel.Info)
            {
                WriteInternal(2, exception.ToString());
            }

            base.LogException(exception, _tags, _customData, _agentId);
        }


        public void Log(string key, LogLevel level, string message)
        {
            if (LogLevel >= level)
            {
                // For example, key "Queue", level Debug and message "started" produce "[Queue]
                // DEBUG: started".
                WriteInternal(2, $"[{key}] {level.ToString().ToUpperInvariant()}: {message}");
            }
        }

        public void AddTag(string tag)
        {
            // This is a linear search, and a tag that is already present is ignored.
            if (!_tags.Contains(tag))
            {
                _tags.Add(tag);
            }
        }

        public void AddCustomData(string key, string value)
        {
            if (_customData.ContainsKey(key))
            {
                _customData[key] = value;
            }
            else
            {
                _customData.Add(key, value);
            }
        }

        private void WriteInternal(int callerFrame, string message)
        {
            try
            {
                var stackTrace = new StackTrace();
                // If the stack is shallower than the requested depth, the last frame is used so
                // that the index stays in range.
                var stackFrame = stackTrace.GetFrame(stackTrace.FrameCount > callerFrame ? callerFrame : stackTrace.FrameCount - 1);
                var method = stackFrame.GetMethod();

                Console.Out.WriteLine(string.Format(CultureInfo.CurrentCulture,
                                                    "[{0}] {1}:{2} : {3}",
                                                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff", CultureInfo.CurrentCulture),
                                                    method.ReflectedType == null
                                                        ? string.Empty
                                                        : method.ReflectedType.Name,
                                                    method.Name,
                                                    message));
            }
            catch (Exception ex)
            {
                // Any failure while inspecting the stack or writing is reported through the base
                // path instead of being thrown to the caller. This call passes no tags or custom
                // data.
                base.LogException(ex);
            }
        }
    }
}
