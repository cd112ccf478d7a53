/*
 * Runs a live tail of the agent command stream. A constructor fixes the transport mode and the raw
 * and record flags. Execute picks a receiver for that mode and then blocks inside the receiver's
 * own Execute, and Complete disposes that receiver. Execute must run before Complete, because
 * _receiver is only assigned in Execute and Complete dereferences it.
 */
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Tools.Common;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class AgentTailCommand : CommandBase
{
    public const string CommandName = "agenttail";
    public const string Description = "Run a log tail from the Profiler agent stream";

    private const string RawParameter = "raw";

    private readonly bool _rawMode;

    private readonly bool _recordMode;

    private readonly IAgentConfiguration _agentConfiguration;

    private readonly NetworkTransmissionMode _mode;

    private readonly IOutputLogger _outputLogger;

    private ILoggingTraceReceiver _receiver;

    /// <summary>
    /// Direct constructor for callers that choose the transport and both flags themselves; it is
    /// the only constructor that can turn record mode on.
    /// </summary>
    public AgentTailCommand(NetworkTransmissionMode mode, bool rawMode, bool recordMode, IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
    {
        _rawMode = rawMode;
        _recordMode = recordMode;
        _outputLogger = outputLogger;
        _agentConfiguration = agentConfiguration;
        _mode = mode;
    }

    /// <summary>
    /// The raw flag without a value turns raw mode on; an absent flag or unparsable value leaves it off. Record mode is never set by this
    /// constructor, so it stays false.
    /// </summary>
    public AgentTailCommand(CommandLineParserBase cmd, IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
    {
        bool rawMode = false;
        if (cmd.Has(RawParameter))
            rawMode = string.IsNullOrEmpty(cmd[RawParameter].Value) || (bool.TryParse(cmd[RawParameter].Value, out var parsedRaw) && parsedRaw);
        _rawMode = rawMode;
        _outputLogger = outputLogger;
        _agentConfiguration = agentConfiguration;
        // Here the transport comes from configuration, not from the command line.
        _mode = agentConfiguration.NetworkTransmissionMode;
    }

    public override string[] ExampleUsages => ["rgc.exe -agenttail [-raw]"];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        // Any mode value other than the three named cases falls to the default branch and gets a
        // UDP receiver, the same as Udp.
        switch (_mode)
        {
            case NetworkTransmissionMode.Udp:
                _outputLogger.WriteLine("Setting mode to UdpReceiver");
                _receiver = new UdpReceiver(_rawMode, _recordMode, _outputLogger, _agentConfiguration);
                break;
            case NetworkTransmissionMode.NamedPipe:
                _outputLogger.WriteLine("Setting mode to PipeReceiver");
                // A client must open this exact pipe name to reach the receiver; PipeReceiver puts
                // recordings in a Recordings folder under the application base directory.
                _receiver = new PipeReceiver("ElrolixAgent_v1", _rawMode, _recordMode, _outputLogger);
                break;
            case NetworkTransmissionMode.File:
                _outputLogger.WriteLine("Setting mode to FileReceiver");
                _receiver = new FileReceiver(_agentConfiguration.ProfilerCommandStreamFilePath, _rawMode, _recordMode, _outputLogger);
                break;
            default:
                _outputLogger.WriteLine("Defaulting to UdpReceiver as no mode was specified.");
                _receiver = new UdpReceiver(_rawMode, _recordMode, _outputLogger, _agentConfiguration);
                break;
        }

        _outputLogger?.WriteLine("Starting tail session...");
        if (_rawMode)
        {
            _outputLogger?.WriteLine("Note: Raw traffic will be included");
        }

        _outputLogger?.WriteLine();
        // CancellationToken.None never cancels, so this call returns only when the receiver's own
        // loop ends, for example after Complete disposes it from another thread.
        _receiver.Execute(CancellationToken.None);
    }

    public override void Complete()
    {
        // Disposing the receiver is what ends the blocking Execute; for the UDP receiver it clears
        // the run flag and closes the socket.
        _receiver.Dispose();
    }
}
