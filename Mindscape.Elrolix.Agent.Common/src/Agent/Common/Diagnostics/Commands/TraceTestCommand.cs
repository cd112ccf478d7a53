/*
 * Diagnostic command, selected by the "test" switch, that runs a little code for tracing. It
 * prints environment variables beginning with PROTON_ or CORECLR_. It then reports whether any
 * loaded module name ends with ElrolixProfiler.dll. Finally it sleeps a random short time for each
 * letter of a fixed word and exits with Success.
 */
using System.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class TraceTestCommand : CommandBase
    {
        public const string CommandName = "test";
        public const string Description = "Run some test code, used for diagnostics tracing";
        private readonly IOutputLogger _outputLogger;

        public TraceTestCommand(IOutputLogger outputLogger)
        {
            _outputLogger = outputLogger;
        }

        /// <summary>
        /// Offers no example usages.
        /// </summary>
        public override string[] ExampleUsages { get => Array.Empty<string>(); }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            _outputLogger.WriteLine("Hello Elrolix!");
            Thread.Sleep(1000);
            _outputLogger.WriteLine("Starting test...");

            // Prefix matching on variable names is case-sensitive.
            foreach (var key in Environment.GetEnvironmentVariables().Keys)
            {
                var keyName = key.ToString();
                if (keyName.StartsWith("PROTON_") || keyName.StartsWith("CORECLR_"))
                {
                    _outputLogger.WriteLine($"{keyName}={Environment.GetEnvironmentVariable(keyName)}");
                }
            }

            var loaded = false;
            // The scan keeps going after a match; the flag only records that at least one module
            // matched.
            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                if (module.ModuleName.EndsWith("ElrolixProfiler.dll"))
                {
                    loaded = true;
                }
            }
            _outputLogger.WriteLine(loaded ? "ElrolixProfiler.dll is loaded" : "ElrolixProfiler.dll is not loaded");

            var greeting = "ELROLIX";
            // Seven letters, so seven separate sleeps.
            foreach (var c in greeting)
            {
                RandomSleep(c);
            }
            
            _outputLogger.WriteLine("Goodbye Elrolix...");
            ExitCode = ExitCode.Success;
        }

        private void RandomSleep(char c)
        {
            // The upper bound is exclusive, so each delay is 10 to 99 ms. Across the seven letters
            // the total is 70 to 693 ms.
            var value = Random.Shared.Next(10, 100);
            _outputLogger.WriteLine($"[{c}] Sleeping for {value}ms");
            Thread.Sleep(value);
        }
    }
}
