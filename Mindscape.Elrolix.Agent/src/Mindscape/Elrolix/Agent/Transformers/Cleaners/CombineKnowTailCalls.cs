/*
 * Merges a known tail call into the call that directly follows it when both have the same class
 * and method on the same instance but different function ids. Handles admits only tail calls whose
 * "Class.Method" key is in the injected set. Transform stretches the next call back to the tail's
 * start and removes the tail. The static lists provide candidate key sets.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CombineKnowTailCalls : ITraceTransformer
    {
        private readonly HashSet<string> _knownActionableMethods;

        /// <summary>
        /// The set is used as given; keys must have the form ClassName + "." + MethodName, as
        /// Handles builds them.
        /// </summary>
        public CombineKnowTailCalls(HashSet<string> knownActionableMethods)
        {
            this._knownActionableMethods = knownActionableMethods;
        }

        // We only do these lookups on tail calls as the majority of these cases are boiler plate except for things
        // like a sleep call
        public bool Handles(MethodPair method) => method.Call.IsTail && _knownActionableMethods.Contains(method.MethodInfo.ClassName + "." + method.MethodInfo.MethodName);
        
        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Only the call whose Id is one higher is considered, so the pair must have
            // consecutive ids.
            var nextMethod = context.GetById(method.Call.Id + 1);
            if (nextMethod != null && nextMethod.MethodInfo.ClassName == method.MethodInfo.ClassName && nextMethod.MethodInfo.MethodName == method.MethodInfo.MethodName &&
                nextMethod.MethodInfo.FunctionId != method.MethodInfo.FunctionId &&
                nextMethod.Call.InstanceId == method.Call.InstanceId)
            {
                // Spans from the tail's start to the end of the next call; for example, a tail at
                // 100 and a next call at 130 lasting 50 give duration 80 with timestamp 100.
                var duration = (nextMethod.Call.Timestamp - method.Call.Timestamp) + nextMethod.Call.Duration;
                nextMethod.Call.Timestamp = method.Call.Timestamp;
                nextMethod.Call.Duration = duration;

                context.Trace.Remove(method.Call);
            }
        }

        /// <summary>
        /// Same pairs as PostProcessingKnownActionableMethods in tuple form; keep both lists in
        /// step when adding a call.
        /// </summary>
        internal static readonly (string, string)[] PostProcessingKnownActionableCalls =
        {
            ("System.Data.Common.DbCommand", "ExecuteReader"),
            ("MySqlConnector.MySqlCommand", "ExecuteReader"),
            ("MySqlConnector.MySqlCommand", "ExecuteReaderAsync"),
            ("MySql.Data.MySqlClient.MySqlCommand", "ExecuteReader"),
            ("Npgsql.NpgsqlCommand", "ExecuteReader"),
            ("System.Data.SqlClient.SqlCommand", "ExecuteReader"),
            ("System.Data.SqlClient.SqlCommand", "ExecuteReaderAsync"),
            ("EnterpriseDB.EDBClient.EDBCommand", "ExecuteReader"),
            ("System.Threading.Thread", "Sleep"),
        };

        public static HashSet<string> PostProcessingKnownActionableMethods = new HashSet<string>
        {
            "System.Data.Common.DbCommand.ExecuteReader",
            "MySqlConnector.MySqlCommand.ExecuteReader",
            "MySqlConnector.MySqlCommand.ExecuteReaderAsync",
            "MySql.Data.MySqlClient.MySqlCommand.ExecuteReader",
            "Npgsql.NpgsqlCommand.ExecuteReader",
            "System.Data.SqlClient.SqlCommand.ExecuteReader",
            "System.Data.SqlClient.SqlCommand.ExecuteReaderAsync",
            "EnterpriseDB.EDBClient.EDBCommand.ExecuteReader",
            "System.Threading.Thread.Sleep"
        };

        public static HashSet<string> ThreadDetectionKnownActionableMethods = new HashSet<string>
        {
            "System.Threading.Tasks.Task.Start"
        };
    }
}
