/*
 * Picks out SqlCommand calls that set query text, via the constructor or the CommandText setter,
 * from both the System.Data.SqlClient and the Microsoft.Data.SqlClient packages. Both kinds are
 * sent to the shared base transform under provider name "sqlserver". Transform passes the
 * connection class name from the same package as the command that was matched.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.Agent.Transformers.ConnectionString;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Database
{
    public class ExtractMicrosoftSqlServerQueries : DatabaseProviderBase, ITraceTransformer
    {
        public const string ProviderName = "sqlserver";

        internal const string SqlServerCommandClassName = "System.Data.SqlClient.SqlCommand";
        internal const string SqlServerConnectionClassName = "System.Data.SqlClient.SqlConnection";
        internal const string MicrosoftDataPackageCommandClassName = "Microsoft.Data.SqlClient.SqlCommand";
        internal const string MicrosoftDataPackageConnectionClassName = "Microsoft.Data.SqlClient.SqlConnection";

        public ExtractMicrosoftSqlServerQueries() : base(Mindscape.Elrolix.Agent.Transformers.ConnectionString.ExtractConnectionString.Instance)
        {
        }

        public bool Handles(MethodPair method)
        {
            if (method.MethodInfo.ClassName == SqlServerCommandClassName ||
                method.MethodInfo.ClassName == MicrosoftDataPackageCommandClassName)
            {
                // HasCommandText comes from the base class and decides whether the call carries
                // query text. A matching method name alone is not enough.
                return (method.MethodInfo.MethodName == ".ctor" || method.MethodInfo.MethodName == "set_CommandText") &&
                    HasCommandText(method);
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Handles admits only the two command classes. Anything that is not
            // System.Data.SqlClient here is therefore treated as Microsoft.Data.SqlClient.
            if (method.MethodInfo.ClassName == SqlServerCommandClassName)
            {
                TransformInternal(
                    method,
                    context,
                    ProviderName,
                    SqlServerCommandClassName,
                    SqlServerConnectionClassName);
                // This return stops the call from being transformed a second time with the
                // Microsoft.Data.SqlClient names below.
                return;
            }

            TransformInternal(
                method,
                context,
                ProviderName,
                MicrosoftDataPackageCommandClassName,
                MicrosoftDataPackageConnectionClassName);
        }
    }
}
