/*
 * Prints the sessions known to the session manager as a tab-separated table with a count line and
 * a header, or a single message when there are none.
 */
using System.Collections.Generic;
using global::Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class ListLogSessionsCommand : CommandBase
{
    public const string CommandName = "list-diagnostics";
    public const string Description = "List all diagnostic sessions.";
    private readonly ILoggingSessionManager _loggingSessionManager;
    private readonly IOutputLogger _outputLogger;

    public ListLogSessionsCommand(ILoggingSessionManager loggingSessionManager, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _outputLogger = outputLogger;
    }

    public override string[] ExampleUsages => ["rgc.exe -list-diagnostics"];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        var sessions = _loggingSessionManager.ListSessions();

        // A null result and an empty list are both reported as no sessions.
        if (sessions == null || sessions.Count == 0)
        {
            _outputLogger.WriteLine("No diagnostic sessions found.");
            return;
        }

        _outputLogger.WriteLine($"Found {sessions.Count} session(s):");
        _outputLogger.WriteLine(string.Empty);
        _outputLogger.WriteLine("number\tid\t\tcreated");
        _outputLogger.WriteLine("======\t==\t\t=======");
        foreach (var sessionDetail in sessions)
        {
            // Each row is the session number in brackets, then the id and creation time, separated
            // by single tabs; session 2 prints as [2], a tab, its id, a tab and its CreatedOn
            // value.
            _outputLogger.WriteLine($"[{sessionDetail.SessionNumber}]\t{sessionDetail.SessionId}\t{sessionDetail.CreatedOn}");
        }
    }
}
