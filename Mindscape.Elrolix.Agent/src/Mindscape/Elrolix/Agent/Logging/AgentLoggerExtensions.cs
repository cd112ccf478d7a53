/*
 * Extension methods that send agent log calls to a Microsoft.Extensions.Logging ILogger. They map
 * the agent's own severity levels to the library's levels, and use structured message templates so
 * that the key and the message appear as named properties.
 */
using System;
using Microsoft.Extensions.Logging;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Logging;

public static class AgentLoggerExtensions
{
    public static void Log(this ILogger logger, string key, LogLevel level, string message)
    {
        // Exception and Error both map to Error, and Verbose maps to Trace. Any value not listed
        // here is logged as Information.
        var microsoftLogLevel = level switch
        {
            LogLevel.Nothing => Microsoft.Extensions.Logging.LogLevel.None,
            LogLevel.Exception => Microsoft.Extensions.Logging.LogLevel.Error,
            LogLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            LogLevel.Info => Microsoft.Extensions.Logging.LogLevel.Information,
            LogLevel.Verbose => Microsoft.Extensions.Logging.LogLevel.Trace,
            LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
            _ => Microsoft.Extensions.Logging.LogLevel.Information
        };
        // The key is written in brackets ahead of the message, and is kept as the TraceKey
        // property.
        logger.Log(microsoftLogLevel, "[{TraceKey}] {Message}", key, message);
    }

    public static void Log(this ILogger logger, string message)
    {
        logger.LogInformation("{AgentMessage}", message);
    }

    public static void LogDebug(this ILogger logger, string message)
    {
        logger.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "{AgentMessage}", message);
    }

    public static void LogException(this ILogger logger, Exception exception)
    {
        // Passes the exception object itself, so the provider can record the stack trace, and uses
        // its Message as the text.
        logger.LogError(exception, "{AgentMessage}", exception.Message);
    }
}
