/*
 * Tails the profiler log stream. Execute builds a UdpReceiver from the logger and agent
 * configuration and blocks in its parameterless Execute. Complete disposes that receiver, which
 * needs Execute to have assigned it first.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Profiler;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;

public class ProfilerTailCommand : CommandBase
{
    public const string CommandName = "profilertail";
    public const string Description = "Run a log tail from the Profiler log stream";
    private readonly IOutputLogger _outputLogger;

    private readonly IAgentConfiguration _agentConfiguration;
    /// <summary>
    /// This UdpReceiver takes only a logger and configuration and is resolved from this file's
    /// imports, which leave out the agent receiver namespace.
    /// </summary>
    private UdpReceiver _receiver;

    public ProfilerTailCommand(IOutputLogger outputLogger, IAgentConfiguration agentConfiguration)
    {
        _outputLogger = outputLogger;
        _agentConfiguration = agentConfiguration;
    }

    public override string[] ExampleUsages => ["rgc.exe -profilertail"];

    public override bool HandlesCommand(CommandLineParser cmd)
    {
        return cmd.Has(CommandName);
    }

    public override void Execute()
    {
        _receiver = new UdpReceiver(_outputLogger, _agentConfiguration);
        _outputLogger.WriteLine("Starting tail session...");
        _outputLogger.WriteLine();
        _receiver.Execute();
    }

    public override void Complete()
    {
        _receiver.Dispose();
    }
}
