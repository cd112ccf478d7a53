/*
 * Describes an exception thrown on a thread. CommandBase keeps the header under the fixed
 * EXCEPTION_RAISED_WITH_DETAILS type, and this class adds the thrown object's id, class name and
 * correlation id, all set once at construction.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;

/// <summary>
/// EXCEPTION_RAISED_WITH_DETAILS: an exception object was thrown, with its class name and a
/// correlation id.
/// </summary>
public class ExceptionRaisedWithDetailsCommand : CommandBase
{
    public ExceptionRaisedWithDetailsCommand(int processId, int threadId, long timestamp, ulong objectId, string? className, string? correlationId)
        : base(CommandType.EXCEPTION_RAISED_WITH_DETAILS, processId, threadId, timestamp)
    {
        ObjectId = objectId;
        ClassName = className;
        CorrelationId = correlationId;
    }

    public ulong ObjectId { get; }
    public string? ClassName { get; }
    public string? CorrelationId { get; }

    /// <summary>
    /// A null class name or correlation id prints as empty text, so object 7 with neither gives
    /// "exception object 7 of , correlation ''".
    /// </summary>
    protected override string Details => $"exception object {ObjectId} of {ClassName}, correlation '{CorrelationId}'";
}
