namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// EXCEPTION_RAISED: an exception object was thrown on the thread.
/// </summary>
public class ExceptionRaisedCommand : CommandBase
{
    public ExceptionRaisedCommand(int processId, int threadId, long timestamp, ulong objectId)
        : base(CommandType.EXCEPTION_RAISED, processId, threadId, timestamp)
    {
        ObjectId = objectId;
    }

    public ulong ObjectId { get; }

    protected override string Details => $"exception object {ObjectId}";
}
