/*
 * Sends MySql.Data command constructor and CommandText setter calls that carry command text to the
 * shared TransformInternal. It passes the provider name "mysql" and the command and connection
 * class names.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Database
{
    public class ExtractMySqlQueries : DatabaseProviderBase, ITraceTransformer
    {
        public const string ProviderName = "mysql";
        internal const string MySqlCommandClassName = "MySql.Data.MySqlClient.MySqlCommand";
        internal const string MySqlConnectionClassName = "MySql.Data.MySqlClient.MySqlConnection";

        /// <summary>
        /// Connection strings are read through the shared ExtractConnectionString instance.
        /// </summary>
        public ExtractMySqlQueries() : base(ExtractConnectionString.Instance) {}

        public bool Handles(MethodPair method)
        {
            // Both the class and method names must match and the base check HasCommandText must
            // pass.
            return (
                       method.MethodInfo.ClassName == MySqlCommandClassName &&
                       (method.MethodInfo.MethodName == ".ctor" || method.MethodInfo.MethodName == "set_CommandText")
                   ) && HasCommandText(method);
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            TransformInternal(method, context, ProviderName, MySqlCommandClassName, MySqlConnectionClassName);
        }
    }
}
