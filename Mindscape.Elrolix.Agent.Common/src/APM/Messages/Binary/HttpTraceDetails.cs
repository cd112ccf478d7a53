namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The trace of a web request: a trace with the request's URL, verb and status.
/// </summary>
public class HttpTraceDetails : TraceDetails
{
    public HttpTraceDetails(int processId, int threadId, int sequenceNo, string apiKey)
        : base(processId, threadId, sequenceNo, apiKey)
    {
    }

    public string Url { get; set; }
    public string WildcardedUrl { get; set; }
    public string Verb { get; set; }
    public int StatusCode { get; set; }
    public string Scheme { get; set; }
    public string Host { get; set; }
    public string Path { get; set; }
    public bool UrlWasBuiltFromHttpDetails { get; set; }

    /// <summary>
    /// The URL, or the entry point's name while there is none.
    /// </summary>
    public override string DisplayName => Url ?? base.DisplayName;

    public override string WildcardedDisplayName => WildcardedUrl ?? DisplayName;
}
