namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// PROCESS_TYPE: the technology text (e.g. ".NET CORE 8.0.1"), the process type text (e.g.
/// "DOTNET_CORE") and the API key the profiler found in the process environment.
/// </summary>
public class ProcessTypeCommand : CommandBase
{
    public ProcessTypeCommand(int processId, int threadId, long timestamp, string? technologyType, string? processType, string? apiKey)
        : base(CommandType.PROCESS_TYPE, processId, threadId, timestamp)
    {
        TechnologyType = technologyType;
        ProcessType = processType;
        ApiKey = apiKey;
    }

    public string? TechnologyType { get; }
    public string? ProcessType { get; }
    public string? ApiKey { get; }

    protected override string Details => $"technology '{TechnologyType}', process type '{ProcessType}'";
}
