/*
 * Minimal logger taking plain messages, debug messages and exceptions.
 */
namespace Mindscape.Elrolix.Agent.Common.Logging
{
    public interface ILogger
    {
        void Log(string message);
        void LogDebug(string message);
        void LogException(Exception exception);
    }
}
