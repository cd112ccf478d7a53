/*
 * Contract for a command-line command: it claims a parsed command line, runs, reports an exit code
 * and completes.
 */
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Cli
{
    public interface ICommand
    {
        string[] ExampleUsages { get; }
        ExitCode ExitCode { get; }
        
        bool HandlesCommand(CommandLineParser cmd);
        void Execute();
        void Complete();
    }
}
