/*
 * Picks out EDB client command calls that set query text, either through the constructor or the
 * CommandText setter, and passes them to the shared database-provider transform under provider
 * name "postgres". The base class is given the EDB connection-string extractor. Transform forwards
 * the EDB command and connection class names with the provider name.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Database
{
    public class ExtractEDBPostgresQueries : DatabaseProviderBase, ITraceTransformer
    {
        public const string ProviderName = "postgres";

        internal const string EDBPostgresCommandClassName = "EnterpriseDB.EDBClient.EDBCommand";
        internal const string EDBPostgresConnectionClassName = "EnterpriseDB.EDBClient.EDBConnection";

        public ExtractEDBPostgresQueries() : base(Mindscape.Elrolix.Agent.Transformers.ConnectionString.EDBExtractConnectionString.Instance)
        {
        }

        public bool Handles(MethodPair method)
        {
            if (method.Call.Arguments != null && method.MethodInfo.ClassName == EDBPostgresCommandClassName)
            {
                // Only a constructor or CommandText setter counts, and its first argument must not
                // be an array. Arguments is null-checked first, so the Count and index tests
                // cannot throw.
                return (method.MethodInfo.MethodName == ".ctor" || method.MethodInfo.MethodName == "set_CommandText") &&
                    method.Call.Arguments.Count > 0 && method.Call.Arguments[0].Type != VariableType.Array;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            TransformInternal(
                method, 
                context, 
                ProviderName, 
                EDBPostgresCommandClassName, 
                EDBPostgresConnectionClassName);
        }
    }
}
