/*
 * Holds the command-line name of the help switch.
 */
namespace Mindscape.Elrolix.Tools.Common;

internal static class CommandLineParameterNames
{
    public const string Help = "help";
}
