using System;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Logging;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Logging;

/// <summary>
/// Adapts a Microsoft ILogger to IAgentLogger. Messages are written only when LogLevel allows them;
/// exceptions are also reported to Elrolix when an API key is given (null leaves reporting off).
/// </summary>
public class WrapperLogger<T> : ElrolixClientLoggerBase, IAgentLogger
{
    private readonly ILogger<T> _logger;
    private readonly bool _reportErrors;

    public WrapperLogger(ILogger<T> logger, LogLevel logLevel, string apiKey) : base(apiKey)
    {
        _logger = logger;
        LogLevel = logLevel;
        _reportErrors = apiKey != null;
    }

    public LogLevel LogLevel { get; set; }

    public void Log(string message)
    {
        if (LogLevel > LogLevel.Nothing)
        {
            _logger.LogInformation("{LegacyLoggingMessage}", message);
        }
    }

    public void LogDebug(string message)
    {
        if (LogLevel >= LogLevel.Debug)
        {
            _logger.LogDebug("{LegacyLoggingMessage}", message);
        }
    }

    public void Log(string key, LogLevel level, string message)
    {
        if (LogLevel >= level)
        {
            AgentLoggerExtensions.Log(_logger, key, level, message);
        }
    }

    public override void LogException(Exception exception)
    {
        if (LogLevel >= LogLevel.Exception)
        {
            _logger.LogError(exception, "{LegacyLoggingMessage}", exception.Message);
        }

        if (_reportErrors)
        {
            base.LogException(exception);
        }
    }
}
