/*
 * Logger with a settable level and messages tagged by a key.
 */
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Logging;

public interface IAgentLogger : ILogger
{
    LogLevel LogLevel { get; set; }

    void Log(string key, LogLevel level, string message);
}
