namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledExceptionCall : ProfiledCall
{
    /// <summary>
    /// The trace's exception details entry, -1 when there is none.
    /// </summary>
    public int ExceptionId { get; set; }

    public ulong InstanceId { get; init; }

    public string CorrelationId { get; set; }
}
