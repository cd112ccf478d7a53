using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;

/// <summary>
/// END_TRANSACTION: the unit of work begun by BEGIN_TRANSACTION ends on the thread.
/// </summary>
public class EndTransactionCommand : CommandBase
{
    public EndTransactionCommand(int processId, int threadId, long timestamp)
        : base(CommandType.END_TRANSACTION, processId, threadId, timestamp)
    {
    }
}
