namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledQueryInfo
{
    /// <summary>
    /// Assigned when the query is added to a trace.
    /// </summary>
    public int QueryId { get; internal set; }

    public string Provider { get; init; }

    public string Host { get; set; }

    public string Database { get; set; }

    public string CommandText { get; set; }

    public string WildcardedCommandText { get; init; }

    public int OriginatingCallId { get; init; }
}
