/*
 * Adds process-exiting behaviour and a default option on top of the base parser. Configure builds
 * an instance that already holds the built-in help option plus the given parameters. Parse then
 * exits with code 1 on a parse exception, or with code 0 after printing help; otherwise it returns
 * the instance. When no option was given, Parse marks the default option as present. IsValid tells
 * whether any option is present or empty input is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.Tools.Common
{
    public class CommandLineParser : CommandLineParserBase
    {
        private bool _allowEmpty;
        private string _defaultOption;
        private string _defaultOptionValue;

        private CommandLineParser()
        {
            // Registered first, so a caller parameter also named help loses to first-wins
            // registration, and this["help"] in Parse always resolves.
            Register(new CommandLineParameter("help", "Displays help (this message)"));
        }

        public CommandLineParser Parse(string[] args)
        {
            Parse(args.ToList());
            return this;
        }

        public override CommandLineParserBase Parse(IList<string> args)
        {
            try
            {
                base.Parse(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: {0}", ex.ToString());
                Console.WriteLine("Use -{0} to display available options", "help");
                Environment.Exit(1);
            }

            if (this["help"].IsPresent)
            {
                DisplayHelp();
                Environment.Exit(0);
            }

            // Runs only when no option at all, help included, was present. For example,
            // Configure(params, "run", "all") with empty args marks run present with Value "all".
            // A default name that is not registered does nothing.
            if (!Parameters.Any(p => p.IsPresent) && _defaultOption != null)
            {
                var defaultParam = Parameters.FirstOrDefault(p => p.Name == _defaultOption);
                if (defaultParam != null)
                {
                    defaultParam.IsPresent = true;
                    defaultParam.Value = _defaultOptionValue;
                }
            }
            return this;
        }

        public bool IsValid()
        {
            // Once Parse has applied a default option, this is true even for empty input.
            return Parameters.Any(p => p.IsPresent) || _allowEmpty;
        }

        /// <summary>
        /// Calling this again on the same instance adds parameters but replaces the default option
        /// and the allowEmpty setting.
        /// </summary>
        public CommandLineParser Register(List<CommandLineParameter> parameters, string defaultOption, string defaultOptionValue, bool allowEmpty)
        {
            Register(parameters);

            _allowEmpty = allowEmpty;

            _defaultOption = defaultOption;
            _defaultOptionValue = defaultOptionValue;

            return this;
        }

        public static CommandLineParser Configure(List<CommandLineParameter> parameters, string defaultOption = null, string defaultOptionValue = null, bool allowEmpty = false)
        {
            return new CommandLineParser().Register(parameters, defaultOption, defaultOptionValue, allowEmpty);
        }
    }
}
