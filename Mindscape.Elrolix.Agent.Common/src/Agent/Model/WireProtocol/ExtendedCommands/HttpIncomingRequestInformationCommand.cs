/*
 * Describes the HTTP request a thread served. CommandBase keeps the header under the fixed
 * HTTP_INCOMING_REQUEST_INFORMATION type, and this class adds the request's verb, URL, status code
 * and duration, all set once at construction.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;

/// <summary>
/// HTTP_INCOMING_REQUEST_INFORMATION: the web request the thread is serving.
/// </summary>
public class HttpIncomingRequestInformationCommand : CommandBase
{
    public HttpIncomingRequestInformationCommand(int processId, int threadId, long timestamp, long duration, int statusCode, string? httpVerb, string? url)
        : base(CommandType.HTTP_INCOMING_REQUEST_INFORMATION, processId, threadId, timestamp)
    {
        Duration = duration;
        StatusCode = statusCode;
        HttpVerb = httpVerb;
        Url = url;
    }

    public long Duration { get; }
    public int StatusCode { get; }
    public string? HttpVerb { get; }
    public string? Url { get; }

    /// <summary>
    /// For example, GET /orders answered 200 after 1500 gives "GET /orders -&gt; 200 in 1500
    /// ticks". A null verb or URL prints as empty text.
    /// </summary>
    protected override string Details => $"{HttpVerb} {Url} -> {StatusCode} in {Duration} ticks";
}
