/*
 * Abstract base for command-line commands. Subclasses supply example usages, a test of whether a
 * parsed command line is theirs, and the work in Execute. The base starts ExitCode at Success and
 * supplies an empty Complete.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Cli;

public abstract class CommandBase : ICommand
{
    public abstract string[] ExampleUsages { get; }
    public abstract bool HandlesCommand(CommandLineParser cmd);
    public abstract void Execute();

    public const string ProcessExe = "rgc.exe";
    public const string ProcessTypeParameter = "type";
    public const string ApiKeyParameter = "apikey";
    public const string NoRecycleParameter = "norecycle";
    public const string DebugParameter = "debug";
    public const string ProfilerStartupPeriodParameter = "startup";
    public const string LocalModeParameter = "local";

    protected CommandBase()
    {
        ExitCode = ExitCode.Success;
    }

    public ExitCode ExitCode { get; set; }
    public virtual void Complete()
    {
    }

    /// <summary>
    /// Parsing ignores case. Null, empty or unrecognised input yields null rather than throwing, so
    /// callers must handle a missing type. A numeric string parses even if it names no defined
    /// member.
    /// </summary>
    protected ProcessType? ConvertToProcessType(string? processTypeInput)
    {
        return Enum.TryParse<ProcessType>(processTypeInput, true, out var processType)
            ? processType
            : null;
    }
}
