namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledExternalCallInfo
{
    /// <summary>
    /// Assigned when the external call is added to a trace.
    /// </summary>
    public int CallId { get; internal set; }

    public string Url { get; init; }

    public string WildcardedUrl { get; init; }

    public string HttpVerb { get; init; }

    public int StatusCode { get; init; }
}
