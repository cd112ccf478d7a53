/*
 * Describes a database command a thread ran. CommandBase keeps the header under the
 * SQL_INFORMAITON command type, and this class adds the duration, data provider, host, database
 * and query text, all set once at construction.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;

/// <summary>
/// SQL_INFORMAITON: a database command the thread ran, starting at the header timestamp.
/// </summary>
public class SqlInformationCommand : CommandBase
{
    public SqlInformationCommand(int processId, int threadId, long timestamp, long duration, string? dataProvider, string? host, string? database, string? query)
        : base(CommandType.SQL_INFORMAITON, processId, threadId, timestamp)
    {
        Duration = duration;
        DataProvider = dataProvider;
        Host = host;
        Database = database;
        Query = query;
    }

    public long Duration { get; }
    public string? DataProvider { get; }
    public string? Host { get; }
    public string? Database { get; }
    public string? Query { get; }

    /// <summary>
    /// The query comes last, after the colon. For example, provider P, host db1, database sales,
    /// 300 and "SELECT 1" give "P db1/sales in 300 ticks: SELECT 1". Null parts print as empty
    /// text.
    /// </summary>
    protected override string Details => $"{DataProvider} {Host}/{Database} in {Duration} ticks: {Query}";
}
