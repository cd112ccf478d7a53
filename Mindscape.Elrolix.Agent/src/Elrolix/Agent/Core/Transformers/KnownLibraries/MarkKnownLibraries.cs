/*
 * Tags calls on a fixed set of third-party classes as library calls. Handles picks a candidate
 * list from the first character of the class name, then tests exact class names or namespace
 * prefixes. Transform sets the call's source to Library.
 */
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Elrolix.Agent.Core.Transformers.KnownLibraries;

public class MarkKnownLibraries : ITraceTransformer
{
    /// <summary>
    /// Asks the JIT to inline this check at its call sites.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Handles(MethodPair method)
    {
        string? className = method.MethodInfo.ClassName;
        // A null or empty class name returns false, which also keeps className[0] from throwing on
        // an empty string.
        if (string.IsNullOrEmpty(className))
        {
            return false;
        }
        
        // Comparisons are ordinal and case-sensitive: "Dapper.SqlMapper" lands on 'D' and matches,
        // while "dapper.SqlMapper" falls to default and fails. A new name must be filed under the
        // case of its first letter, or it will never be reached.
        switch (className[0])
        {
            case 'A':
                return className == "Amazon.Runtime.AmazonWebServiceClient" ||
                       className == "Ardalis.ListStartupServices.ShowAllServicesMiddleware";
            case 'C':
                return className == "Castle.Windsor.WindsorContainer" ||
                       className == "Castle.MicroKernel.DefaultKernel";
            case 'D':
                return className == "Dapper.SqlMapper" ||
                       className.StartsWith("DeviceDetectorNET.", StringComparison.Ordinal);
            case 'E':
                // The prefixes end in a dot, so "EFCore.Bulk" matches but "EFCoreTools.Bulk" does
                // not.
                return className.StartsWith("EFCore.", StringComparison.Ordinal) ||
                       className.StartsWith("Elrolix.Druid4Net.", StringComparison.Ordinal) ||
                       className.StartsWith("Elrolix.Druid.Common.", StringComparison.Ordinal);
            case 'F':
                return className.StartsWith("FluentResults.", StringComparison.Ordinal);
            case 'G':
                return className.StartsWith("Google.GenAI.", StringComparison.Ordinal);
            case 'J':
                return className == "Jil.JSON";
            case 'L':
                return className.StartsWith("Lucene.Net.", StringComparison.Ordinal);
            case 'M':
                return className == "Mindscape.LightSpeed.UnitOfWork" ||
                       className == "Mindscape.LightSpeed.Linq.LinqQueryProvider" ||
                       className.StartsWith("Markdig.", StringComparison.Ordinal) ||
                       className.StartsWith("Microsoft.EntityFrameworkCore.", StringComparison.Ordinal) ||
                       className.StartsWith("ModelContextProtocol.", StringComparison.Ordinal) ||
                       className.StartsWith("MySqlConnector.", StringComparison.Ordinal);
            case 'N':
                return className == "Nest.ElasticClient" ||
                       className == "Newtonsoft.Json.Linq.JObject" ||
                       className == "Newtonsoft.Json.Linq.JArray" ||
                       className == "Newtonsoft.Json.JsonConvert";
            case 'P':
                return className.StartsWith("Pgvector.", StringComparison.Ordinal);
            case 'S':
                return className.StartsWith("StackExchange.", StringComparison.Ordinal) ||
                       className.StartsWith("Swashbuckle.AspNetCore.Swagger", StringComparison.Ordinal);
            default:
                return false;
        }
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Source is overwritten unconditionally, whatever value it held before.
        method.Call.Source = MethodCallSource.Library;
    }
}
