/*
 * Sends Oracle command constructor and CommandText setter calls to the shared TransformInternal
 * under the provider name "oracle". It uses an Oracle-specific connection string extractor, and
 * its own argument checks take the place of HasCommandText.
 */
using System;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Database
{
    internal class ExtractOracleQueries : DatabaseProviderBase, ITraceTransformer
    {
        internal const string ProviderName = "oracle";
        internal const string OracleCommandClassName = "Oracle.DataAccess.Client.OracleCommand";
        internal const string OracleConnectionClassName = "Oracle.DataAccess.Client.OracleConnection";

        /// <summary>
        /// Uses OracleExtractConnectionString rather than the shared extractor.
        /// </summary>
        public ExtractOracleQueries() : base(OracleExtractConnectionString.Instance) {}

        public bool Handles(MethodPair method)
        {
            // A null method, MethodInfo or argument list gives false. The first argument must
            // exist and have a type other than VariableType.Other.
            if(method is not null
               && method.MethodInfo is not null
               && method.Call.Arguments is not null
               && method.MethodInfo.ClassName == OracleCommandClassName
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
            TransformInternal(method, context, ProviderName, OracleCommandClassName, OracleConnectionClassName);
        }
    }
}
