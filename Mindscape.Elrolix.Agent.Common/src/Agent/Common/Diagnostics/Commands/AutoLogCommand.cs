/*
 * Runs a diagnostic logging session for a fixed time and then uploads it. Execute creates and
 * starts the session, arms a timer whose Elapsed handler calls Complete, and blocks on a reset
 * event. Complete ends and disposes the session and sets that event, after which Execute uploads
 * the session through UploadSessionCommand. Calling Complete from outside ends the session early
 * and likewise releases the wait and leads to the upload.
 */
using System;
using global::Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Cli;
using System.Timers;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class AutoLogCommand : CommandBase
{
    public const string CommandName = "auto-diagnostic";
    public const string Description = "Start a logging and diagnostic session and upload the results to Elrolix when complete.";

    private readonly ILoggingSessionManager _loggingSessionManager;

    private readonly TimeSpan _logSessionLength;

    private readonly IOutputLogger _outputLogger;

    private ILoggingSession _loggingSession;

    private System.Timers.Timer _sessionTimer;

    /// <summary>
    /// Starts unset; once Complete sets it, it stays set, so any wait after that returns at once.
    /// </summary>
    private readonly System.Threading.ManualResetEventSlim _sessionCompleted = new(false);

    public AutoLogCommand(ILoggingSessionManager loggingSessionManager, TimeSpan logSessionLength, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _logSessionLength = logSessionLength;
        _outputLogger = outputLogger;
    }

    public AutoLogCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _outputLogger = outputLogger;
        int logSeconds = 0;
        // A missing or non-numeric value leaves logSeconds at 0, and zero or negative input falls
        // back to 300 seconds; for example 90 gives a 90-second session, while "abc" or -5 gives
        // 300.
        _ = int.TryParse(cmd[CommandName].Value, out logSeconds);
        if (logSeconds <= 0)
            logSeconds = 300; // Default to 5 minutes set
        _logSessionLength = TimeSpan.FromSeconds(logSeconds);
    }

    public override string[] ExampleUsages => ["rgc.exe -auto-diagnostic <session length in seconds>"];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        _outputLogger.WriteLine("Starting diagnostics session.");
        _loggingSession = _loggingSessionManager.CreateNewSession(_outputLogger);

        _outputLogger.WriteLine($"Session set to auto-complete after {_logSessionLength.TotalSeconds} seconds.");
        // Timer intervals are in milliseconds, so a 300-second session gives an interval of
        // 300000.
        _sessionTimer = new System.Timers.Timer(_logSessionLength.TotalMilliseconds);
        // Elapsed runs on a thread-pool thread, so Complete runs off the thread that is blocked in
        // Execute and can release it.
        _sessionTimer.Elapsed += (sender, args) =>
        {
            Complete();
        };
        _sessionTimer.Start();

        _loggingSession.Start();

        // The upload waits until the session has been completed.
        _sessionCompleted.Wait();
        UploadSessionCommand uploadSessionCommand = new(_loggingSessionManager, _loggingSession.SessionId, _outputLogger);
        uploadSessionCommand.Execute();
    }

    public override void Complete()
    {
        _sessionTimer?.Stop();
        _sessionTimer?.Dispose();
        _loggingSession.End();
        _loggingSession.Dispose();
        _sessionCompleted.Set();
    }

    internal ILoggingSession LoggingSession => _loggingSession;
}
