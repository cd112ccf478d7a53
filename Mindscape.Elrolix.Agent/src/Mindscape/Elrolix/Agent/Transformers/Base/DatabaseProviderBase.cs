/*
 * Turns the calls made on one database command instance into query records for the trace. Command
 * text from constructor or CommandText setter calls becomes ProfiledQueryInfo entries, and
 * connection details are attached to them. Each execute call is replaced by a ProfiledQueryCall
 * pointing at the latest text set before it, with timing refined from diagnostic markers when they
 * are available. Derived provider classes supply the provider name and the command and connection
 * class names.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    public abstract class DatabaseProviderBase
    {
        private readonly IExtractConnectionString _extractConnString;

        private static readonly HashSet<string> KnownExecuteMethods = new HashSet<string>
        {
            "ExecuteReader",
            "ExecuteReaderAsync",
            "ExecuteScalar",
            "ExecuteScalarAsync",
            "ExecuteNonQuery",
            "ExecuteNonQueryAsync",
            "ExecuteDbDataReader",
            "ExecuteDbDataReaderAsync",
        };

        public DatabaseProviderBase(IExtractConnectionString extractConnectionString)
        {
            _extractConnString = extractConnectionString;
        }

        protected void TransformInternal(MethodPair method, ITransformerContext context, string providerName, string commandClassName, string connectionClassName)
        {
            // Gathers every call on the same object instance as the handled call; the handled
            // call's Arguments must also be present.
            var allMethods = context.GetByInstanceId(method.Call.InstanceId);
            if (allMethods == null || method.Call.Arguments == null)
                return;

            var executionFrames = allMethods
                .Where(c => c.MethodInfo.ClassName == commandClassName
                            && !c.Call.Removed
                            && KnownExecuteMethods.Contains(c.MethodInfo.MethodName))
                .ToList();

            if (executionFrames.Count == 0)
                return;

            // Text-bearing calls are matched on method name only, not class, within the instance's
            // calls.
            var queryMethodPairs = allMethods.Where(
                c => (c.MethodInfo.MethodName == ".ctor" || c.MethodInfo.MethodName == "set_CommandText")
                     && TryGetCommandText(c, out var commandText));

            var queryCalls = new List<ProfiledQueryInfo>();

            foreach (var qmp in queryMethodPairs)
            {
                // Extract SQL command text
                var query = new ProfiledQueryInfo
                {
                    Provider = providerName,
                    CommandText = GetCommandText(qmp),
                    OriginatingCallId = qmp.Call.Id
                };
                context.Trace.Add(query);
                queryCalls.Add(query);
            }

            // Parses connection string data for the queries
            _extractConnString.ProcessConnectionString(allMethods, queryCalls, context, commandClassName, connectionClassName);

            var executionFramesWithoutQueries = new HashSet<int>();
            var consumedDiagnosticOperationIds = new HashSet<long>();

            // Frames are processed newest first, treating a higher call Id as later. Each takes
            // the query with the greatest OriginatingCallId below its own Id: texts set at calls 5
            // and 9 with executes at 7 and 12 give 7 the text from 5 and 12 the text from 9.
            foreach (var method2 in executionFrames.OrderByDescending(x => x.Call.Id))
            {
                var nextQueryBeforeCall = queryCalls.Where(q => q.OriginatingCallId < method2.Call.Id)
                    .OrderByDescending(q => q.OriginatingCallId)
                    .FirstOrDefault();
                if (nextQueryBeforeCall == null || executionFramesWithoutQueries.Contains(method2.Call.Id))
                    continue;

                var executionTimestamp = method2.Call.Timestamp;
                var executionDuration = method2.Call.Duration;
                // The return value is ignored because TryGet leaves the frame's own timing in the
                // out values when no markers match.
                DatabaseDiagnosticDuration.TryGet(method2, context, consumedDiagnosticOperationIds,
                    out executionTimestamp, out executionDuration);

                var queryCall = new ProfiledQueryCall
                {
                    QueryId = nextQueryBeforeCall.QueryId,
                    ParentId = method2.Call.ParentId,
                    Timestamp = executionTimestamp,
                    Duration = executionDuration,
                };

                // With several execute frames, marking this frame and its ancestors as used means
                // an outer execute call wrapping an already handled inner one adds no second query
                // call.
                if (executionFrames.Count > 1)
                {
                    executionFramesWithoutQueries.Add(method2.Call.Id);
                    foreach (var k in context.GetAncestors(method2))
                        executionFramesWithoutQueries.Add(k.Call.Id);
                }

                // The query call reuses the execute frame's parent, so it takes that frame's place
                // once the frames are removed below.
                context.Trace.Add(queryCall);
            }

            // Remove the execution frames from the trace
            executionFrames.ForEach(f => context.Trace.Remove(f.Call));
        }

        /// <summary>
        /// Exposes the same non-empty-text test to derived classes.
        /// </summary>
        protected static bool HasCommandText(MethodPair method)
        {
            return TryGetCommandText(method, out _);
        }

        private static string GetCommandText(MethodPair method)
        {
            TryGetCommandText(method, out var commandText);

            return commandText;
        }

        /// <summary>
        /// Takes the first argument named cmdText, commandText or value that has a non-null type
        /// and a non-null first value. An empty string yields false, so set_CommandText("") creates
        /// no query.
        /// </summary>
        private static bool TryGetCommandText(MethodPair method, out string commandText)
        {
            commandText = null;
            var argsWatched = method.Call.Arguments?.FirstOrDefault(candidate =>
            {
                if (candidate.Name != "cmdText" && candidate.Name != "commandText" && candidate.Name != "value")
                    return false;

                if (candidate.Type == VariableType.Null)
                    return false;

                return candidate.Values.Count > 0 && candidate.Values[0] != null;
            });

            if (argsWatched == null)
                return false;

            commandText = argsWatched.Values[0].ToString();
            return !string.IsNullOrEmpty(commandText);
        }
    }
}
