/*
 * Handles the debugdump option. The constructor fixes a dump folder and whether local mode was
 * asked for, and Execute only writes a message: it names the folder in local mode, and otherwise
 * it speaks of uploading.
 */
using System;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class DebugDumpCommand : CommandBase
{
    private readonly IOutputLogger _logger;
    private readonly string _dumpFolder;
    private readonly bool _localMode;
    public const string CommandName = "debugdump";
    public const string Description = "Dumps debugging state for use with Elrolix Support";

    public DebugDumpCommand(IOutputLogger logger, CommandLineParserBase cmd)
    {
        _logger = logger;
        // The option's value is used as the folder when present. Otherwise a random 8.3 file name
        // under the temp folder is used, with its extension and every dot removed, so eight
        // characters plus a three-character extension become the eight characters alone.
        _dumpFolder = cmd[CommandName].Value
            ?? Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), string.Empty)
                .Replace(".", string.Empty));
        _localMode = cmd.Has(LocalModeParameter);
    }

    public override string[] ExampleUsages => [];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        if (_localMode)
        {
            _logger.WriteLine($"Triggering dump of agent state to {_dumpFolder}");
        }
        else
        {
            _logger.WriteLine("Triggering dump of agent state to upload to Elrolix");
        }
    }
}
