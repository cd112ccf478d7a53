namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledExceptionDetails
{
    /// <summary>
    /// Assigned when the details are added to a trace.
    /// </summary>
    public int ExceptionId { get; internal set; }

    public string ClassName { get; init; }
}
