/*
 * Keeps registered options by name and records which of them appear in an argument list, where an
 * option is a dash plus its name, optionally followed by a value. Registration keeps the first
 * parameter seen for each name. Parse sets flags and values directly on the registered
 * CommandLineParameter objects, and BuildHelpMessage lists the visible options with their names
 * padded to a common width.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Mindscape.Elrolix.Tools.Common
{
    public class CommandLineParserBase
    {
        private Dictionary<string, CommandLineParameter> _parameters = new Dictionary<string, CommandLineParameter>();
        /// <summary>
        /// Throws KeyNotFoundException for an unregistered name, whereas Has returns false.
        /// </summary>
        public CommandLineParameter this[string name] => _parameters[name];

        public bool Has(string name)
        {
            if (!_parameters.ContainsKey(name))
            {
                return false;
            }
            return _parameters[name].IsPresent;
        }

        /// <summary>
        /// Builds a new list on every access, so the result is a snapshot.
        /// </summary>
        public ReadOnlyCollection<CommandLineParameter> Parameters => _parameters.Select(p => p.Value).ToList().AsReadOnly();

        public CommandLineParserBase Register(CommandLineParameter parameter)
        {
            if (!_parameters.ContainsKey(parameter.Name))
            {
                _parameters.Add(parameter.Name, parameter);
            }
            return this;
        }

        public CommandLineParserBase Register(IEnumerable<CommandLineParameter> parameters)
        {
            foreach (var parameter in parameters)
            {
                Register(parameter);
            }
            return this;
        }

        public virtual CommandLineParserBase Parse(IList<string> args)
        {
            // Arguments without a leading dash, and a lone "-", are never option names; they are
            // only read as values.
            foreach (var opt in args.Where(a => a.StartsWith("-") && a.Length > 1))
            {
                // Names are lowercased before lookup, so -Help finds help, and registered names
                // must be lowercase to be found.
                var name = opt.Substring(1).ToLower();
                if (_parameters.ContainsKey(name))
                {
                    _parameters[name].IsPresent = true;

                    try
                    {
                        // IndexOf finds the first occurrence, so a repeated option reads the value
                        // after its first use. When the option is the last argument, the List
                        // indexer throws and the catch leaves Value unchanged.
                        var val = args[args.IndexOf(opt) + 1];
                        // For example, -out file.txt sets Value to file.txt, while -out -help
                        // leaves Value as it was.
                        if (!val.StartsWith("-"))
                        {
                            _parameters[name].Value = val;
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                }
            }
            return this;
        }

        public void DisplayHelp()
        {
            Console.WriteLine(BuildHelpMessage());
        }

        protected string BuildHelpMessage()
        {
            var help = new StringBuilder();
            // Max needs at least one visible parameter. CommandLineParser always registers a
            // visible help option, which supplies one.
            var parameters = _parameters.Where(p => p.Value.ShowInHelp).ToDictionary(p => p.Key, p => p.Value);
            var maxKeyLength = parameters.Keys.Max(k => k.Length);

            help.AppendLine("The following options are available:");
            help.AppendLine();
            foreach (var opt in parameters.Keys)
            {
                // Names are padded to the longest visible name. With help and verbose, the line
                // reads "-help    : ..." so the colons line up.
                help.AppendLine($"-{parameters[opt].Name}{new string(' ', maxKeyLength - parameters[opt].Name.Length)} : {parameters[opt].Message}");
            }

            return help.ToString();
        }
    }
}
