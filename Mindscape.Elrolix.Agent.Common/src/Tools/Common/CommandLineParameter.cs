/*
 * Mutable record for one command-line option. Parsing sets IsPresent and Value, and ShowInHelp
 * decides whether the option is listed in help output.
 */
namespace Mindscape.Elrolix.Tools.Common
{
    public class CommandLineParameter
    {
        public CommandLineParameter(string name, string message, bool showInHelp = true)
        {
            Name = name;
            Message = message;
            ShowInHelp = showInHelp;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Message { get; set; }

        public bool IsPresent { get; set; }

        public bool ShowInHelp { get; set; }
    }
}
