/*
 * Turns a traced Druid request into a profiled query record plus a matching call record, then
 * removes the wrapper call from the trace. The request is either the requester's PostAsync call or
 * MoveNext on a nested class under the PostAsync prefix. The query text comes from a serializer
 * call beneath the wrapper. The host comes from the call's arguments, the requester's configured
 * options, or a later System.Uri host lookup. The database name is read from the query's
 * "dataSource" JSON property.
 */
using System;
using System.Linq;
using System.Text.Json;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Services;

public class ExtractDruidQueries : ITraceTransformer
{
    public const string ProviderName = "druid";
    internal const string RequesterClassName = "Elrolix.Druid4Net.Requester";
    internal const string PostAsyncMethodName = "PostAsync";
    internal const string PostAsyncStateMachineMethodName = "PostAsync:[AsyncStateMachine]";
    internal const string PostAsyncStateMachineClassPrefix = "Elrolix.Druid4Net.Requester+<PostAsync>";
    internal const string ConfigurationOptionsClassName = "Elrolix.Druid4Net.ConfigurationOptions";
    internal const string QueryApiBaseAddressSetterName = "set_QueryApiBaseAddress";
    internal const string SerializerClassName = "Elrolix.Druid.Common.Serializers.NewtonsoftSerializer";
    internal const string SerializeMethodName = "Serialize";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each side is a full class-plus-method pair: requester
    /// PostAsync (plain or state machine entry), or MoveNext on a class whose name starts with the
    /// PostAsync prefix.
    /// </summary>
    public bool Handles(MethodPair method) =>
        method.MethodInfo.ClassName == RequesterClassName &&
            method.MethodInfo.MethodName is PostAsyncMethodName or PostAsyncStateMachineMethodName ||
        method.MethodInfo.ClassName.StartsWith(PostAsyncStateMachineClassPrefix, StringComparison.Ordinal) &&
        method.MethodInfo.MethodName == "MoveNext";

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // A call already taken out of the trace, for instance a wrapper consumed by an earlier
        // Transform, is not recorded a second time.
        if (method.Call.Removed)
        {
            return;
        }

        var wrapperOperation = FindWrapperOperation(method, context);
        var serializedQuery = FindSerializedQuery(wrapperOperation, context);
        var endpoint = GetArgument(wrapperOperation, "endpoint");
        var connectionUrl = GetArgument(wrapperOperation, "connectionUrl") ??
                            FindConfiguredConnectionUrl(wrapperOperation, context);
        var normalizedConnectionUrl = ExtractHost(connectionUrl) ??
                                      FindSafeUriHost(wrapperOperation, context);
        var queryInfo = new ProfiledQueryInfo
        {
            Provider = ProviderName,
            CommandText = string.IsNullOrEmpty(serializedQuery) ? $"POST {NormalizeEndpoint(endpoint)}" : serializedQuery,
            Host = normalizedConnectionUrl,
            Database = ExtractDataSource(serializedQuery)
        };

        context.Trace.Add(queryInfo);
        // The call record copies the wrapper's parent and timestamp so it sits where the wrapper
        // sat in the call tree.
        context.Trace.Add(new ProfiledQueryCall
        {
            QueryId = queryInfo.QueryId,
            ParentId = wrapperOperation.Call.ParentId,
            Timestamp = wrapperOperation.Call.Timestamp,
            Duration = QueryOperationDuration.Calculate(wrapperOperation, context)
        });

        // Removal comes last because the records above still read the wrapper's ParentId and
        // Timestamp.
        context.Trace.Remove(wrapperOperation.Call, true);
    }

    /// <summary>
    /// A requester call is its own wrapper. For a MoveNext, the first matching requester ancestor
    /// returned by GetAncestors is used, or the MoveNext itself when none matches.
    /// </summary>
    private static MethodPair FindWrapperOperation(MethodPair method, ITransformerContext context)
    {
        if (method.MethodInfo.ClassName == RequesterClassName)
        {
            return method;
        }

        return context.GetAncestors(method).FirstOrDefault(candidate =>
            candidate.MethodInfo.ClassName == RequesterClassName &&
            candidate.MethodInfo.MethodName is PostAsyncMethodName or PostAsyncStateMachineMethodName) ?? method;
    }

    /// <summary>
    /// Picks the first Serialize call that is a direct child or deeper descendant of the wrapper
    /// and returns its first return value as a string. Returns null when no serializer calls exist
    /// or none match.
    /// </summary>
    private static string FindSerializedQuery(MethodPair method, ITransformerContext context)
    {
        var serializerCalls = context.GetByClassName(SerializerClassName);
        if (serializerCalls == null)
        {
            return null;
        }

        var serializerCall = serializerCalls.FirstOrDefault(candidate =>
            candidate.MethodInfo.MethodName == SerializeMethodName &&
            (candidate.Call.ParentId == method.Call.Id ||
             context.GetAncestors(candidate).Any(ancestor => ancestor.Call.Id == method.Call.Id)));
        if (serializerCall == null)
        {
            return null;
        }

        return serializerCall.Call.ReturnValue?.Values.FirstOrDefault()?.ToString();
    }

    /// <summary>
    /// Among get_Host calls that start at or after the wrapper and have a return value, takes the
    /// earliest non-empty host.
    /// </summary>
    private static string FindSafeUriHost(MethodPair method, ITransformerContext context)
    {
        var uriCalls = context.GetByClassName("System.Uri");
        if (uriCalls == null)
        {
            return null;
        }

        return uriCalls
            .Where(candidate =>
                candidate.MethodInfo.MethodName == "get_Host" &&
                candidate.Call.Timestamp >= method.Call.Timestamp &&
                candidate.Call.ReturnValue?.Values.Count > 0)
            .OrderBy(candidate => candidate.Call.Timestamp)
            .Select(candidate => candidate.Call.ReturnValue.Values[0]?.ToString())
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// Takes the first argument with this name whose first value is non-null, so a null-valued
    /// duplicate is skipped. Yields null when there are no arguments or no match.
    /// </summary>
    private static string GetArgument(MethodPair method, string name)
    {
        var argument = method.Call.Arguments?.FirstOrDefault(argument =>
            argument.Name == name && argument.Values.Count > 0 && argument.Values[0] != null);
        return argument?.Values.FirstOrDefault()?.ToString();
    }

    /// <summary>
    /// Latest requester constructor on the same instance, at or before this call, gives the options
    /// object id. The latest non-empty set_QueryApiBaseAddress on that options instance, at or
    /// before the constructor, gives the URL.
    /// </summary>
    private static string FindConfiguredConnectionUrl(MethodPair method, ITransformerContext context)
    {
        var requesterCalls = context.GetByClassName(RequesterClassName);
        var requesterConstructor = requesterCalls?
            .Where(candidate =>
                candidate.MethodInfo.MethodName == ".ctor" &&
                candidate.Call.InstanceId == method.Call.InstanceId &&
                candidate.Call.Timestamp <= method.Call.Timestamp)
            .OrderByDescending(candidate => candidate.Call.Timestamp)
            .FirstOrDefault();

        // A null constructor also yields 0 here, so requesterConstructor is non-null past this
        // check.
        var optionsId = GetPointerId(requesterConstructor, "options");
        if (optionsId == 0)
        {
            return null;
        }

        var optionCalls = context.GetByClassName(ConfigurationOptionsClassName);
        if (optionCalls == null)
        {
            return null;
        }

        return optionCalls
            .Where(candidate =>
                candidate.MethodInfo.MethodName == QueryApiBaseAddressSetterName &&
                candidate.Call.InstanceId == optionsId &&
                candidate.Call.Timestamp <= requesterConstructor.Call.Timestamp)
            .OrderByDescending(candidate => candidate.Call.Timestamp)
            .Select(candidate => GetArgument(candidate, "value"))
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// Reads an argument as an object id: positive int or long is converted, uint or ulong is taken
    /// as is, and anything else gives 0, meaning none. For example, long 42 gives 42 and int -1
    /// gives 0.
    /// </summary>
    private static ulong GetPointerId(MethodPair method, string argumentName)
    {
        var argumentValue = method?.Call.Arguments?.FirstOrDefault(argument => argument.Name == argumentName)?.Values.FirstOrDefault();

        return argumentValue switch
        {
            int value when value > 0 => (ulong)value,
            long value when value > 0 => (ulong)value,
            uint value => value,
            ulong value => value,
            _ => 0
        };
    }

    private static string ExtractHost(string connectionUrl)
    {
        if (!Uri.TryCreate(connectionUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.Host;
    }

    /// <summary>
    /// A string dataSource such as "wikipedia" is returned as is. An object returns its string
    /// "name". Any other shape returns its raw JSON text. A missing property or malformed JSON
    /// gives null.
    /// </summary>
    private static string ExtractDataSource(string queryText)
    {
        if (string.IsNullOrWhiteSpace(queryText))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(queryText);
            if (!document.RootElement.TryGetProperty("dataSource", out var dataSource))
            {
                return null;
            }

            if (dataSource.ValueKind == JsonValueKind.String)
            {
                return dataSource.GetString();
            }

            if (dataSource.ValueKind == JsonValueKind.Object &&
                dataSource.TryGetProperty("name", out var dataSourceName) &&
                dataSourceName.ValueKind == JsonValueKind.String)
            {
                return dataSourceName.GetString();
            }

            return dataSource.GetRawText();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string NormalizeEndpoint(string endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return "<unknown>";
        }

        // Adds a leading slash only when absent: "/status" stays, "status" becomes "/status".
        return endpoint.StartsWith("/", StringComparison.Ordinal) ? endpoint : $"/{endpoint}";
    }
}
