using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;

/// <summary>
/// BEGIN_TRANSACTION: a unit of work starts on the thread; carries the same process information
/// as PROCESS_TYPE (technology text, process type text, API key).
/// </summary>
public class BeginTransactionCommand : CommandBase
{
    public BeginTransactionCommand(int processId, int threadId, long timestamp, string? technologyType, string? processType, string? apiKey)
        : base(CommandType.BEGIN_TRANSACTION, processId, threadId, timestamp)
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
