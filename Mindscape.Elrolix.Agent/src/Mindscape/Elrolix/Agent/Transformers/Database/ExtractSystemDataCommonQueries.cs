/*
 * Sends System.Data.Common DbCommand constructor and CommandText setter calls that carry command
 * text to the shared TransformInternal. It passes this class's ProviderName constant and the
 * DbCommand and DbConnection class names.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Database
{
    public class ExtractSystemDataCommonQueries : DatabaseProviderBase, ITraceTransformer
    {
        public const string ProviderName = "mysql";
        internal const string DbCommandClassName = "System.Data.Common.DbCommand";
        internal const string DbConnectionClassName = "System.Data.Common.DbConnection";

        /// <summary>
        /// Connection strings are read through the shared ExtractConnectionString instance.
        /// </summary>
        public ExtractSystemDataCommonQueries() : base(ExtractConnectionString.Instance) {}

        public bool Handles(MethodPair method)
        {
            // Both the class and method names must match and the base check HasCommandText must
            // pass.
            return (
                       method.MethodInfo.ClassName == DbCommandClassName &&
                       (method.MethodInfo.MethodName == ".ctor" || method.MethodInfo.MethodName == "set_CommandText")
                   ) && HasCommandText(method);
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            TransformInternal(method, context, ProviderName, DbCommandClassName, DbConnectionClassName);
        }
    }
}
