/*
 * Removes every '/', '+' and '=' from a key, treating null as empty: "a+b/c=" becomes "abc".
 */
namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public static class ApiKeySanitizer
    {
        public static string Sanitize(string? input)
        {
            return (input ?? string.Empty).Replace("/", string.Empty).Replace("+", string.Empty).Replace("=", string.Empty);
        }
    }
}
