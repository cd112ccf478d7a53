/*
 * Maps the agent's own logger calls onto a Microsoft.Extensions.Logging logger. Plain messages go
 * out at Information, debug messages at Debug, and exceptions at Error with the exception
 * attached.
 */
using Microsoft.Extensions.Logging;

// This is only to convert a simple logging interface to Microsoft logging
namespace Elrolix.Agent.Common.Logging;

public class SimpleFileLogger : Mindscape.Elrolix.Agent.Common.Logging.ILogger
{
    private readonly Microsoft.Extensions.Logging.ILogger _msLogger;

    public SimpleFileLogger(Microsoft.Extensions.Logging.ILogger msLogger)
    {
        _msLogger = msLogger;
    }

    public Mindscape.Elrolix.Agent.Common.Logging.LogLevel LogLevel { get; set; }
    
    public void Log(string message)
    {
        // The message is passed as the value of a single named placeholder, so braces inside the
        // text are not read as template holes.
        _msLogger.LogInformation(@"{LegacyLoggingMessage}", message);
    }
    
    public void LogDebug(string message)
    {
        _msLogger.LogDebug(@"{LegacyLoggingMessage}", message);
    }
    
    public void LogException(Exception exception)
    {
        // The text is taken from the exception itself, so the exception must not be null.
        _msLogger.LogError(exception, @"{LegacyLoggingMessage}", exception.Message);
    }
}
