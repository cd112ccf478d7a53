namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// PROFILER_VERSION: the version text of the profiler attached to the process.
/// </summary>
public class ProfilerVersionCommand : CommandBase
{
    public ProfilerVersionCommand(int processId, int threadId, long timestamp, string? profilerVersion)
        : base(CommandType.PROFILER_VERSION, processId, threadId, timestamp)
    {
        ProfilerVersion = profilerVersion;
    }

    public string? ProfilerVersion { get; }

    protected override string Details => $"version '{ProfilerVersion}'";
}
