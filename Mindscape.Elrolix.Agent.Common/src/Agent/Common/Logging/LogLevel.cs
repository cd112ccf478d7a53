/*
 * Logging levels, numbered from Nothing (0) through Debug (6).
 */
namespace Mindscape.Elrolix.Agent.Common.Logging
{
    public enum LogLevel
    {
        Nothing = 0,
        Exception = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Verbose = 5,
        Debug = 6
    }
}
