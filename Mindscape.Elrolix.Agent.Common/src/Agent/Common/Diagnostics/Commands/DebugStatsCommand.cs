/*
 * Ties the debugstats option to this command and its logger; Execute has an empty body, so
 * handling the option writes nothing and changes no state.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class DebugStatsCommand : CommandBase
{
    private readonly IOutputLogger _logger;
    public const string CommandName = "debugstats";
    public const string Description = "Dumps stats for use with Elrolix Support";

    public DebugStatsCommand(IOutputLogger logger)
    {
        _logger = logger;
    }

    public override string[] ExampleUsages => [];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
    }
}
