/*
 * Sends Npgsql command constructor and CommandText setter calls to the shared TransformInternal
 * under the provider name "postgres", with the command and connection class names.
 */
using System;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Database
{
    public class ExtractPostgresQueries : DatabaseProviderBase, ITraceTransformer
    {
        public const string ProviderName = "postgres";
        internal const string PostgresCommandClassName = "Npgsql.NpgsqlCommand";
        internal const string PostgresConnectionClassName = "Npgsql.NpgsqlConnection";

        /// <summary>
        /// Connection strings are read through the shared ExtractConnectionString instance.
        /// </summary>
        public ExtractPostgresQueries() : base(ExtractConnectionString.Instance) {}

        public bool Handles(MethodPair method)
        {
            // Only the argument list is null-checked, so method and its MethodInfo must be
            // non-null here. The first argument must have a type other than VariableType.Other.
            if(method.Call.Arguments is not null
               && method.MethodInfo.ClassName == PostgresCommandClassName
               && (method.MethodInfo.MethodName == ".ctor" || method.MethodInfo.MethodName == "set_CommandText")
               && method.Call.Arguments.Count > 0
               && method.Call.Arguments[0].Type != VariableType.Other)
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            TransformInternal(method, context, ProviderName, PostgresCommandClassName, PostgresConnectionClassName);
        }
    }
}
