/*
 * Forwards the agent's logging calls to a Microsoft.Extensions.Logging logger, which does all
 * filtering; named placeholders keep the values as structured properties.
 */
using System;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Logging;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Elrolix.Agent.Core.Logging
{
    public class FileAgentLogger : IAgentLogger, Mindscape.Elrolix.Agent.Common.Logging.ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger _msLogger;

        public FileAgentLogger(Microsoft.Extensions.Logging.ILogger msLogger)
        {
            _msLogger = msLogger;
        }

        /// <summary>
        /// Kept for IAgentLogger; the Microsoft logger's own filters decide what is written.
        /// </summary>
        public LogLevel LogLevel { get; set; }

        public void Log(string key, LogLevel level, string message)
        {
            // The level argument only appears upper-cased in the text; the entry is always written
            // at Information, even for an error level.
            _msLogger.LogInformation("[{Key}] {Level}: {Message}", key, level.ToString().ToUpperInvariant(), message);
        }

        public void Log(string message)
        {
            _msLogger.LogInformation("{LegacyLoggingMessage}", message);
        }

        public void LogDebug(string message)
        {
            _msLogger.LogDebug("{LegacyLoggingMessage}", message);
        }

        public void LogException(Exception exception)
        {
            _msLogger.LogError(exception, "{LegacyLoggingMessage}", exception.Message);
        }
    }
}
