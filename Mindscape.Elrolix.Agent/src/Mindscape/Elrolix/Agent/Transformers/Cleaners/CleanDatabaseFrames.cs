/*
 * Removes every call on a fixed list of command and connection classes from several database
 * providers. Classes are matched by exact ordinal name through a hash set built once from the
 * public list.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners;

public class CleanDatabaseFrames : ITraceTransformer
{
    /// <summary>
    /// Each provider is listed as a command and connection pair. The hash set below is built from
    /// this array, so a new entry here is matched without any other change.
    /// </summary>
    internal static readonly string[] DatabaseClassNames =
    [
        "Npgsql.NpgsqlCommand", "Npgsql.NpgsqlConnection",
        "MySql.Data.MySqlClient.MySqlCommand", "MySql.Data.MySqlClient.MySqlConnection",
        "System.Data.Common.DbCommand", "System.Data.Common.DbConnection",
        "MySqlConnector.MySqlCommand", "MySqlConnector.MySqlConnection",
        "System.Data.SqlClient.SqlCommand", "System.Data.SqlClient.SqlConnection",
        "Microsoft.Data.SqlClient.SqlCommand", "Microsoft.Data.SqlClient.SqlConnection",
        "EnterpriseDB.EDBClient.EDBCommand", "EnterpriseDB.EDBClient.EDBConnection",
        "Oracle.DataAccess.Client.OracleCommand", "Oracle.DataAccess.Client.OracleConnection"
    ];

    /// <summary>
    /// The comparison is ordinal, so case must match exactly, and any class not listed here,
    /// including a derived one, is not handled.
    /// </summary>
    private static readonly HashSet<string> DatabaseClasses = new HashSet<string>(DatabaseClassNames, StringComparer.Ordinal);

    public bool Handles(MethodPair method)
    {
        return DatabaseClasses.Contains(method.MethodInfo.ClassName);
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        context.Trace.Remove(method.Call);
    }
}
