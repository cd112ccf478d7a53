/*
 * Deletes one diagnostic session chosen by id or by number. Each constructor stores the
 * identifier. Execute asks the session manager to resolve it and, if found, to delete it, then
 * reports the outcome through the output logger.
 */
using global::Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class DeleteSessionCommand : CommandBase
{
    public const string CommandName = "delete-diagnostic";
    public const string Description = "Delete a diagnostic session.";
    private readonly ILoggingSessionManager _loggingSessionManager;
    private readonly string _sessionIdOrIndex;
    private readonly IOutputLogger _outputLogger;

    public DeleteSessionCommand(ILoggingSessionManager loggingSessionManager, string sessionIdOrIndex, IOutputLogger outputLogger = null)
    {
        _loggingSessionManager = loggingSessionManager;
        _sessionIdOrIndex = sessionIdOrIndex;
        // A null logger is replaced with a console logger, so Execute always has somewhere to
        // write.
        _outputLogger = outputLogger ?? new ConsoleLogger(false);
    }

    public DeleteSessionCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _outputLogger = outputLogger;
        // The option value is passed on unchanged; how an empty or absent value resolves is left
        // to GetSession.
        _sessionIdOrIndex = cmd[CommandName].Value;
    }

    public override string[] ExampleUsages => ["rgc.exe -delete-diagnostic [<session id or number>]"];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        var session = _loggingSessionManager.GetSession(_sessionIdOrIndex);
        if (session == null)
        {
            _outputLogger.WriteLine($"Session not found.");
            return;
        }

        _loggingSessionManager.DeleteSession(session);
        // Prints the resolved session's id rather than the input, so deleting by number still
        // echoes the id.
        _outputLogger.WriteLine($"Deleted session {session.SessionId}.");
    }
}
