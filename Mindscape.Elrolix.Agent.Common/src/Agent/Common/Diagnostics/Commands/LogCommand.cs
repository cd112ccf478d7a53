/*
 * Starts a diagnostic logging session that either runs until Complete is called or ends itself
 * after a set time. Execute creates and starts the session and, when a positive length was given,
 * arms a timer whose Elapsed handler calls Complete. Unlike the auto-diagnostic command, it
 * neither waits nor uploads; Execute returns as soon as the session has started.
 */
using System;
using global::Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Cli;
using System.Timers;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class LogCommand : CommandBase
{
    public const string CommandName = "start-diagnostic";
    public const string Description = "Start a logging and diagnostic session.";

    private readonly ILoggingSessionManager _loggingSessionManager;

    private readonly TimeSpan _logSessionLength;

    private readonly IOutputLogger _outputLogger;

    private ILoggingSession _loggingSession;

    private System.Timers.Timer _sessionTimer;

    public LogCommand(ILoggingSessionManager loggingSessionManager, TimeSpan logSessionLength, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _logSessionLength = logSessionLength;
        _outputLogger = outputLogger;
    }

    public LogCommand(ILoggingSessionManager loggingSessionManager, CommandLineParserBase cmd, IOutputLogger outputLogger)
    {
        _loggingSessionManager = loggingSessionManager;
        _outputLogger = outputLogger;
        int logSeconds = 0;
        // A missing or non-numeric value leaves 0, so no timer is armed; a value of 120 gives a
        // two-minute session.
        _ = int.TryParse(cmd[CommandName].Value, out logSeconds);
        _logSessionLength = TimeSpan.FromSeconds(logSeconds);
    }

    public override string[] ExampleUsages => ["rgc.exe -start-diagnostic [<session length in seconds>]"];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        _outputLogger.WriteLine("Starting diagnostics session.");
        _loggingSession = _loggingSessionManager.CreateNewSession(_outputLogger);

        // A zero or negative length skips the timer, so the session stays open until something
        // else calls Complete.
        if (_logSessionLength.TotalSeconds > 0)
        {
            _outputLogger.WriteLine($"Session set to auto-complete after {_logSessionLength.TotalSeconds} seconds.");
            _sessionTimer = new System.Timers.Timer(_logSessionLength.TotalMilliseconds);
            _sessionTimer.Elapsed += (sender, args) =>
            {
                Complete();
            };
            _sessionTimer.Start();
        }
        _loggingSession.Start();
    }

    /// <summary>
    /// Needs Execute to have run, since the session is only created there; the timer, if any, is
    /// stopped and disposed before the session is ended and disposed.
    /// </summary>
    public override void Complete()
    {
        _sessionTimer?.Stop();
        _sessionTimer?.Dispose();
        _loggingSession.End();
        _loggingSession.Dispose();
    }


    /// <summary>
    /// Null until Execute runs.
    /// </summary>
    internal ILoggingSession LoggingSession => _loggingSession;
}
