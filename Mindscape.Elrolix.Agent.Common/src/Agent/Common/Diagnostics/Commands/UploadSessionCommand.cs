/*
 * Command that uploads a stored diagnostic logging session to Elrolix. It finds the session by id
 * or index and packages it if no package exists. It then uploads the package synchronously and
 * deletes the session. Complete sets an abort flag that is checked once, after packaging and
 * before the upload. A call after that point does not stop the upload, since no cancellation token
 * is passed.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;
using Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class UploadSessionCommand : CommandBase
{
    public const string CommandName = "upload-diagnostic";
    public const string Description = "Upload a diagnostic session to Elrolix.";
    
    private readonly ILoggingSessionManager _loggingSessionManager;
    /// <summary>
    /// The usage marks this argument as optional. How a missing or empty value is resolved is left
    /// to GetSession.
    /// </summary>
    private readonly string _sessionIdOrIndex;
    private readonly IOutputLogger _outputLogger;

    private bool _abort;
    
    public UploadSessionCommand(
        ILoggingSessionManager loggingSessionManager,
        string sessionIdOrIndex,
        IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _sessionIdOrIndex = sessionIdOrIndex;
        _outputLogger = outputLogger;
    }

    public UploadSessionCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _outputLogger = outputLogger;
        // Taken from the value given with the upload-diagnostic switch itself, for example "2" in
        // "-upload-diagnostic 2".
        _sessionIdOrIndex = cmd[CommandName].Value;
    }

    public override string[] ExampleUsages => new[]
    {
        "rgc.exe -upload-diagnostic [<session id or number>]"
    };

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        var session = _loggingSessionManager.GetSession(_sessionIdOrIndex);
        // A missing session only prints a message, and ExitCode keeps its initial Success.
        if (session == null)
        {
            _outputLogger.WriteLine("Session not found.");
            return;
        }

        if (session.SessionPackage == null)
        {
            _outputLogger.WriteLine("Creating session package for " + session.SessionId + ".");
            // The boolean result is ignored. Success is judged by whether the session now has a
            // package that exists.
            _loggingSessionManager.ConvertSessionToPackage(session);
            if (session.SessionPackage == null || !session.SessionPackage.Exists)
            {
                _outputLogger.WriteLine("Failed to create the session package.");
                return;
            }
        }
        else
        {
            _outputLogger.WriteLine("Session package for " + session.SessionId + " already exists.");
        }

        if (_abort)
        {
            return;
        }
        // Holds the package length in bytes.
        var fileInfo = session.SessionPackage.Length;
        // Decimal megabytes: 2,500,000 bytes gives 2.5, printed with the N format as 2.50 in the
        // current culture.
        var sizeMb = fileInfo / 1_000_000.0;
        _outputLogger.WriteLine($"Uploading session {session.SessionId} to Elrolix ({sizeMb:N}Mb).");
        var task = _loggingSessionManager.UploadSession(session, CancellationToken.None);
        // Blocks until the upload finishes. An upload exception is rethrown here before deletion,
        // so a failed upload leaves the session in place.
        task.GetAwaiter().GetResult();
        _outputLogger.WriteLine("Session uploaded successfully.");
        _loggingSessionManager.DeleteSession(session);
        _outputLogger.WriteLine("Session deleted.");
    }

    public override void Complete()
    {
        _outputLogger.WriteLine("Ending upload operation...");
        _abort = true;
    }
}
