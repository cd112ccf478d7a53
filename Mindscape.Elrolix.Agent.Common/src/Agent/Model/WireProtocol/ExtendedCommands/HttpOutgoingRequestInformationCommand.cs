/*
 * Describes an HTTP call a thread made. It has the same fields as the incoming-request command but
 * a different command type, HTTP_OUTGOING_REQUEST_INFORMATION, which lets consumers tell calls
 * made from requests served.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;

/// <summary>
/// HTTP_OUTGOING_REQUEST_INFORMATION: an HTTP call the thread made, starting at the header
/// timestamp.
/// </summary>
public class HttpOutgoingRequestInformationCommand : CommandBase
{
    public HttpOutgoingRequestInformationCommand(int processId, int threadId, long timestamp, long duration, int statusCode, string? httpVerb, string? url)
        : base(CommandType.HTTP_OUTGOING_REQUEST_INFORMATION, processId, threadId, timestamp)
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
    /// For example, POST /api/items returning 503 after 800 gives "POST /api/items -&gt; 503 in 800
    /// ticks". Any null text field prints as empty.
    /// </summary>
    protected override string Details => $"{HttpVerb} {Url} -> {StatusCode} in {Duration} ticks";
}
