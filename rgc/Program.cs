/*
 * Builds the shared services once from the agent configuration (console loggers, settings store,
 * API client and logging session manager) and passes them to the commands whose constructors take
 * them. A command is then picked in array order. The exit code is the chosen command's own,
 * InvalidParameter when none matches, or GeneralError when Execute throws.
 */
using Elrolix.Agent.Core.Diagnostics;
using Elrolix.Agent.Core.Transmitters;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Rgc;

/// <summary>
/// The diagnostics command line: registers the commands' options, runs the first command that
/// handles the arguments (Complete on Ctrl+C) and exits with its exit code. -help and parse errors
/// end the process inside the parser.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Arguments are parsed before any configuration is read. The result, cmd, goes to the
        // commands that read options; raw and the local mode parameter only modify other commands.
        var cmd = CommandLineParser.Configure(
        [
            new(AgentTailCommand.CommandName, AgentTailCommand.Description),
            new("raw", "With -agenttail: true also prints each payload's bytes"),
            new(ProfilerTailCommand.CommandName, ProfilerTailCommand.Description),
            new(TraceTestCommand.CommandName, TraceTestCommand.Description),
            new(LogCommand.CommandName, LogCommand.Description),
            new(AutoLogCommand.CommandName, AutoLogCommand.Description),
            new(ListLogSessionsCommand.CommandName, ListLogSessionsCommand.Description),
            new(UploadSessionCommand.CommandName, UploadSessionCommand.Description),
            new(DeleteSessionCommand.CommandName, DeleteSessionCommand.Description),
            new(DebugDumpCommand.CommandName, DebugDumpCommand.Description),
            new(CommandBase.LocalModeParameter, "With -debugdump: dump to a local folder"),
            new(DebugStatsCommand.CommandName, DebugStatsCommand.Description)
        ]).Parse(args);

        // As the agent host does: configuration from Elrolix_* variables, and a configured default
        // API key replaces the stored one.
        var configuration = ConfigurationFactory.GetAgentConfiguration();
        var agentLogger = new ConsoleAgentLogger(configuration.LogLevel);
        // The factory is disposed when Main returns, after the command has run.
        using var loggerFactory = LoggerFactory.Create(builder => builder.AddSimpleConsole());
        var settingsStore = new AgentSettingsStore(new SettingsFileStore(configuration.SettingsDirectoryPath), agentLogger);
        if (!string.IsNullOrEmpty(configuration.DefaultApiKey))
        {
            settingsStore.DefaultApiKey = configuration.DefaultApiKey;
        }
        // TrimEnd followed by one '/' gives the base address exactly one trailing slash, so
        // relative request paths extend its path. For example, an endpoint ending in /api or /api/
        // becomes /api/, and a relative path traces then resolves under /api/ rather than
        // replacing the api segment.
        var apiClient = new ElrolixApiClient(loggerFactory.CreateLogger<ElrolixApiClient>(),
            new HttpClient { BaseAddress = new Uri(configuration.ApiEndpoint.TrimEnd('/') + "/") });
        var sessionManager = new LoggingSessionManager(loggerFactory.CreateLogger<LoggingSessionManager>(), settingsStore, configuration, apiClient, agentLogger);
        var output = new ConsoleLogger(false);

        // Order matters here: FirstOrDefault picks the first command whose HandlesCommand accepts
        // cmd, so an earlier command wins when two would.
        CommandBase[] commands =
        [
            new AgentTailCommand(cmd, output, configuration),
            new ProfilerTailCommand(output, configuration),
            new TraceTestCommand(output),
            new LogCommand(sessionManager, cmd, output),
            new AutoLogCommand(sessionManager, cmd, output),
            new ListLogSessionsCommand(sessionManager, output),
            new UploadSessionCommand(sessionManager, cmd, output),
            new DeleteSessionCommand(sessionManager, cmd, output),
            new DebugDumpCommand(output, cmd),
            new DebugStatsCommand(output)
        ];

        var command = commands.FirstOrDefault(c => c.HandlesCommand(cmd));
        if (command == null)
        {
            cmd.DisplayHelp();
            // When no command matches, the help is followed by the example usages of every
            // command.
            foreach (var usage in commands.SelectMany(c => c.ExampleUsages))
            {
                output.WriteLine(usage);
            }
            return (int)ExitCode.InvalidParameter;
        }

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps Ctrl+C from ending the process, so Main goes on and
            // returns the command's ExitCode once Execute returns.
            e.Cancel = true;
            command.Complete();
        };
        try
        {
            command.Execute();
        }
        catch (Exception ex)
        {
            // An exception from Execute is printed, and the exit code becomes GeneralError instead
            // of the command's own.
            output.WriteException(ex);
            return (int)ExitCode.GeneralError;
        }
        return (int)command.ExitCode;
    }
}
