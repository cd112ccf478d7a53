/*
 * Holds the entry assembly's three-part version, or "Unknown", computed once.
 */
using System.Reflection;

namespace Elrolix.Agent.Common.Utilities
{
    public static class GeneralHelpers
    {
        public static string AgentVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "Unknown";
    }
}
