/*
 * Log levels whose underlying values rise from Nothing (0) to Debug (6).
 */
namespace Mindscape.Elrolix.Agent.Common.Logging;

public enum LogLevel
{
    Nothing,
    Exception,
    Error,
    Warning,
    Info,
    Verbose,
    Debug
}
