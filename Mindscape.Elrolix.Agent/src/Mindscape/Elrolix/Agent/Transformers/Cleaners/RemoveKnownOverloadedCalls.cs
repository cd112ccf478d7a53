/*
 * Removes a database-command or Lucene call when its direct parent has the same class and method
 * name on the same instance with a different function id, leaving only the outer call. Handles
 * picks candidates by method name, then by class. Transform looks up the parent by ParentId and
 * compares the two.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class RemoveKnownOverloadedCalls : ITraceTransformer
    {
        /// <summary>
        /// Lists the same class and method pairs that Handles checks through the three sets and the
        /// two inline Lucene names; Handles does not read this array, so a new pair must be added
        /// in both places.
        /// </summary>
        internal static readonly (string, string)[] ActionableCalls =
        {
            ("MySql.Data.MySqlClient.MySqlCommand", ".ctor"),
            ("MySqlConnector.MySqlCommand", ".ctor"),
            ("System.Data.SqlClient.SqlCommand", ".ctor"),
            ("Npgsql.NpgsqlCommand", ".ctor"),
            ("EnterpriseDB.EDBClient.EDBCommand", ".ctor"),
            ("Oracle.DataAccess.Client.OracleCommand", ".ctor"),
            ("MySql.Data.MySqlClient.MySqlCommand", "ExecuteReader"),
            ("MySqlConnector.MySqlCommand", "ExecuteReader"),
            ("System.Data.SqlClient.SqlCommand", "ExecuteReader"),
            ("Npgsql.NpgsqlCommand", "ExecuteReader"),
            ("EnterpriseDB.EDBClient.EDBCommand", "ExecuteReader"),
            ("Oracle.DataAccess.Client.OracleCommand", "ExecuteReader"),
            ("MySqlConnector.MySqlCommand", "ExecuteReaderAsync"),
            ("System.Data.SqlClient.SqlCommand", "ExecuteReaderAsync"),
            ("Npgsql.NpgsqlCommand", "ExecuteReaderAsync"),
            ("Lucene.Net.Search.IndexSearcher", "Search"),
            ("Lucene.Net.Index.IndexWriter", "AddDocument")
        };

        // These methods align to the above
        private static readonly HashSet<string> ConstructorClasses = new HashSet<string>
        {
            "MySql.Data.MySqlClient.MySqlCommand",
            "MySqlConnector.MySqlCommand",
            "System.Data.SqlClient.SqlCommand",
            "Npgsql.NpgsqlCommand",
            "EnterpriseDB.EDBClient.EDBCommand",
            "Oracle.DataAccess.Client.OracleCommand"
        };

        /// <summary>
        /// Oracle appears here but not in the async set, so an OracleCommand ExecuteReaderAsync
        /// frame is never handled.
        /// </summary>
        private static readonly HashSet<string> ExecuteReaderClasses = new HashSet<string>
        {
            "MySql.Data.MySqlClient.MySqlCommand",
            "MySqlConnector.MySqlCommand",
            "System.Data.SqlClient.SqlCommand",
            "Npgsql.NpgsqlCommand",
            "EnterpriseDB.EDBClient.EDBCommand",
            "Oracle.DataAccess.Client.OracleCommand"
        };

        private static readonly HashSet<string> ExecuteReaderAsyncClasses = new HashSet<string>
        {
            "MySqlConnector.MySqlCommand",
            "System.Data.SqlClient.SqlCommand",
            "Npgsql.NpgsqlCommand"
        };

        public bool Handles(MethodPair method)
        {
            var className = method.MethodInfo.ClassName;
            // For example, Npgsql.NpgsqlCommand with ExecuteReaderAsync hits the third arm and is
            // handled; the same class with Prepare falls to the default and is not.
            return method.MethodInfo.MethodName switch
            {
                ".ctor" => ConstructorClasses.Contains(className),
                "ExecuteReader" => ExecuteReaderClasses.Contains(className),
                "ExecuteReaderAsync" => ExecuteReaderAsyncClasses.Contains(className),
                "Search" => className == "Lucene.Net.Search.IndexSearcher",
                "AddDocument" => className == "Lucene.Net.Index.IndexWriter",
                _ => false,
            };
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // When no parent is found, the call is kept.
            var methodPair = context.GetById(method.Call.ParentId);
            // A different FunctionId marks another method of the same name. For example, a parent
            // ExecuteReader with FunctionId 10 and a child ExecuteReader with FunctionId 11 on one
            // instance removes the child, while an equal FunctionId, as in recursion, keeps it.
            if (methodPair != null && methodPair.MethodInfo.ClassName == method.MethodInfo.ClassName && methodPair.MethodInfo.MethodName == method.MethodInfo.MethodName && methodPair.MethodInfo.FunctionId != method.MethodInfo.FunctionId &&
                methodPair.Call.InstanceId == method.Call.InstanceId)
            {
                context.Trace.Remove(method.Call);
            }
        }
    }
}
