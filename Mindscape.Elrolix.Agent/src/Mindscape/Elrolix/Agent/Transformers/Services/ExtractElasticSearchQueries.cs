/*
 * Turns Elasticsearch client connection calls found in a captured trace into profiled query
 * records that give host, index, HTTP method and path. Handles picks out request-building methods
 * of three connection classes, and Transform first adds a placeholder query info and call, then
 * fills them in from nearby trace entries using one of three strategies chosen by the matched
 * class and method. The HttpClient path also looks up the enclosing Request operation, and may
 * read the request data and node objects, to recover the URL, verb and timing. Once the records
 * are added, the matched call is removed from the trace in a finally block, whichever branch runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Services
{
    public class ExtractElasticSearchQueries: ElasticSearchBase, ITraceTransformer
    {
        /// <summary>
        /// The sync method names are matched only on the V1 connection class, and Transform's
        /// switch maps them to HTTP verbs.
        /// </summary>
        internal const string GetSyncMethodName = "GetSync";
        internal const string PostSyncMethodName = "PostSync";
        internal const string PutSyncMethodName = "PutSync";
        internal const string HeadSyncMethodName = "HeadSync";
        internal const string DeleteSyncMethodName = "DeleteSync";
        /// <summary>
        /// Request and RequestAsync, plus names starting with "RequestAsync:", mark the V2
        /// transport operation that encloses an HttpClient request message creation.
        /// </summary>
        internal const string RequestMethodName = "Request";
        internal const string RequestAsyncMethodName = "RequestAsync";

        #region ITraceTransformer

        /// <summary>
        /// Calls already removed are skipped. V1 matches its five sync verbs, V2 matches
        /// CreateWebRequest or CreateHttpRequestMessage, and V6 matches CreateWebRequest only.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            if (method.Call.Removed)
                return false;

            return
                (method.MethodInfo.ClassName == NestV1ConnectionClassName && (
                    method.MethodInfo.MethodName == GetSyncMethodName || method.MethodInfo.MethodName == PostSyncMethodName ||
                    method.MethodInfo.MethodName == PutSyncMethodName || method.MethodInfo.MethodName == HeadSyncMethodName ||
                    method.MethodInfo.MethodName == DeleteSyncMethodName)) ||
                (method.MethodInfo.ClassName == NestV2ConnectionClassName &&
                 (method.MethodInfo.MethodName == CreateWebRequestMethodName ||
                  method.MethodInfo.MethodName == CreateHttpRequestMessageMethodName)) ||
                (method.MethodInfo.ClassName == NestV6ConnectionClassName &&
                 method.MethodInfo.MethodName == CreateWebRequestMethodName);
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Only the V2 CreateHttpRequestMessage match counts as the HttpClient transport, and
            // only that case searches for an enclosing transport operation.
            var usingHttpClientTransport = method.MethodInfo.MethodName == CreateHttpRequestMessageMethodName;
            // The info is added to the trace before any details are known, so a record with
            // command text "<unknown>" remains even when extraction finds nothing. The branches
            // below then fill in fields on this same object.
            var queryInfo = new ProfiledQueryInfo
            {
                Provider = ProviderName,
                CommandText = "<unknown>"
            };

            context.Trace.Add(queryInfo);
            var transportOperation = usingHttpClientTransport ? FindHttpClientTransportOperation(method, context) : null;

            // When a transport operation is found, the query takes its parent and start time, so
            // the record covers the whole request rather than just building the message.
            var queryCall = new ProfiledQueryCall
            {
                QueryId = queryInfo.QueryId,
                ParentId = (transportOperation?.Call ?? method.Call).ParentId,
                Timestamp = (transportOperation?.Call ?? method.Call).Timestamp,
                Duration = CalculateHttpClientTransportDuration(method, transportOperation, context)
            };

            context.Trace.Add(queryCall);

            try
            {
            if (method.MethodInfo.ClassName == NestV1ConnectionClassName)
            {
                // For V1, the URL comes from a child "Create" call whose single object argument
                // wraps a value holding the raw URL.
                var children = context.GetByParentId(method.Call.Id);

                if (children != null)
                {
                    // Each matching child overwrites the query fields, so the last matching Create
                    // call wins.
                    foreach (var child in children)
                    {
                        if (!child.Call.Removed &&
                            child.MethodInfo.MethodName == "Create" &&
                            child.Call.Arguments != null && child.Call.Arguments.Count == 1)
                        {
                            var argument = child.Call.Arguments[0];

                            if (argument.Type == VariableType.Object && argument.Values.Count == 1)
                            {
                                var option = (VariableInfo)argument.Values[0];
                                var rawUrl = option.Values.Count > 0 && option.Values[0] != null ? option.Values[0].ToString() : string.Empty;
                                var httpMethod = "GET";

                                // GetSync, and any name not listed, keeps the default "GET".
                                switch (method.MethodInfo.MethodName)
                                {
                                    case PostSyncMethodName:
                                        httpMethod = "POST";
                                        break;
                                    case PutSyncMethodName:
                                        httpMethod = "PUT";
                                        break;
                                    case HeadSyncMethodName:
                                        httpMethod = "HEAD";
                                        break;
                                    case DeleteSyncMethodName:
                                        httpMethod = "DELETE";
                                        break;
                                }

                                // A relative or malformed URL throws. The raw text is then kept
                                // after the verb, and Host and Database stay unset.
                                try
                                {
                                    var uri = new Uri(rawUrl);
                                    queryInfo.Host = uri.Host;
                                    queryInfo.CommandText = httpMethod + " " + uri.PathAndQuery;
                                    queryInfo.Database = ExtractIndex(uri);
                                }
                                catch (UriFormatException)
                                {
                                    queryInfo.CommandText = httpMethod + " " + rawUrl;
                                }
                            }
                        }
                    }
                    return;
                }
            }
            else if (usingHttpClientTransport)
            {
                // Each captured argument is read as a string and is null when it is missing or its
                // value is null.
                var path = GetArgument(method, "pathAndQuery");
                var connectionUrl = GetArgument(method, "connectionUrl");
                var capturedHttpMethod = GetArgument(method, "httpMethod");
                var requestDataId = GetPointerId(method, "requestData");
                // Picks the latest RequestData constructor with a non-empty path that ran no later
                // than the message creation. A requestData id of 0 means the instance is unknown,
                // so any instance is accepted.
                var requestData = context.GetByClassName(RequestDataClassName)?.
                    Where(candidate =>
                        candidate.MethodInfo.MethodName == ".ctor" &&
                        (requestDataId == 0 || candidate.Call.InstanceId == requestDataId) &&
                        !string.IsNullOrEmpty(GetArgument(candidate, "path")) &&
                        candidate.Call.Timestamp <= method.Call.Timestamp).
                    OrderByDescending(candidate => candidate.Call.Timestamp).
                    FirstOrDefault();

                if (requestData != null)
                {
                    // Captured arguments take precedence, and the request data only fills a
                    // missing path or method.
                    path = string.IsNullOrEmpty(path) ? GetArgument(requestData, "path") : path;
                    capturedHttpMethod = string.IsNullOrEmpty(capturedHttpMethod) ? GetArgument(requestData, "Method") : capturedHttpMethod;
                }

                // With no captured connection URL, it follows the request data's set_Node call to
                // the Node constructor that holds it. The helpers return 0 or null for a missing
                // step, so a broken chain leaves connectionUrl null.
                if (string.IsNullOrEmpty(connectionUrl) && requestDataId != 0)
                {
                    var nodeAssignment = context.GetByClassName(RequestDataClassName)?.
                        Where(candidate =>
                            candidate.MethodInfo.MethodName == "set_Node" &&
                            candidate.Call.InstanceId == requestDataId &&
                            candidate.Call.Timestamp <= method.Call.Timestamp).
                        OrderByDescending(candidate => candidate.Call.Timestamp).
                        FirstOrDefault();

                    var nodeId = GetPointerId(nodeAssignment, "value");
                    var node = context.GetByClassName("Elasticsearch.Net.Node")?.
                        Where(candidate =>
                            candidate.MethodInfo.MethodName == ".ctor" &&
                            candidate.Call.InstanceId == nodeId &&
                            candidate.Call.Timestamp <= method.Call.Timestamp).
                        OrderByDescending(candidate => candidate.Call.Timestamp).
                        FirstOrDefault();

                    connectionUrl = GetArgument(node, "connectionUrl");
                }

                if (Uri.TryCreate(connectionUrl, UriKind.Absolute, out var baseUri) &&
                    Uri.TryCreate(baseUri, path, out var resultUri))
                {
                    queryInfo.Host = resultUri.Host;
                    queryInfo.Database = ExtractIndex(resultUri);
                }
                else
                {
                    queryInfo.Host = FindSafeUriHost(method, transportOperation, context);
                    queryInfo.Database = ExtractIndex(path);
                }

                queryInfo.CommandText = BuildCommandText(capturedHttpMethod, requestData, path);
                return;
            }
            else
            {
                // For CreateWebRequest, the RequestData constructor and GetResponse are looked for
                // among siblings (same parent), and the Create call among children.
                var requestData = context.GetByParentId(method.Call.ParentId);
                var requestHandling = context.GetByParentId(method.Call.Id);

                if (requestData != null && requestHandling != null)
                {
                        var request = requestData.FirstOrDefault(
                            (i) => i.MethodInfo.ClassName == RequestDataClassName && i.MethodInfo.MethodName == ".ctor");

                        var createRequest = requestHandling.FirstOrDefault(
                            (i) => i.MethodInfo.MethodName == "Create");

                        var getResponse = requestData.FirstOrDefault((i) =>
                                i.MethodInfo.MethodName == "GetResponse"
                            );

                        var commandText = "";

                        // The Create argument's single value is a VariableInfo whose first value
                        // is the URL. When parsing succeeds, the command becomes just the path and
                        // query; otherwise the raw string is kept.
                        if (createRequest != null && createRequest.Call.Arguments != null &&
                            createRequest.Call.Arguments.Count == 1 &&
                            createRequest.Call.Arguments[0].Values.Count == 1)
                        {
                            var arg = (VariableInfo)createRequest.Call.Arguments[0].Values[0];

                            commandText = arg.Values.Count > 0 && arg.Values[0] != null ? arg.Values[0].ToString() : string.Empty;

                            try
                            {
                                var uri = new Uri(commandText);
                                queryInfo.Host = uri.Host;
                                queryInfo.Database = ExtractIndex(uri);
                                commandText = uri.PathAndQuery;
                            }
                            catch (UriFormatException)
                            {
                                // Swallow
                            }
                        }

                        // The verb is prefixed only when some command text exists. The RequestData
                        // argument holds the method as an integer, so 1 with "/logs/_search" gives
                        // "POST /logs/_search".
                        if (!string.IsNullOrEmpty(commandText) && request != null && request.Call.Arguments != null &&
                            request.Call.Arguments.Count == 1 && request.Call.Arguments[0].Values.Count > 0)
                        {
                            var arg = (VariableInfo)request.Call.Arguments[0].Values[0];

                            if (arg.Values.Count > 0 && arg.Values[0] != null)
                            {
                                var httpMethod = (ElasticSearchNetHttpMethod)(int)arg.Values[0];

                                commandText = httpMethod + " " + commandText;
                            }
                        }

                        if (!string.IsNullOrEmpty(commandText))
                        {
                            queryInfo.CommandText = commandText;
                        }

                        // Stretches the duration to the end of GetResponse, measured from the
                        // query start. Example: query at 100, GetResponse at 150 lasting 30, gives
                        // 150 + 30 - 100 = 80.
                        if (getResponse != null)
                        {
                            queryCall.Duration =
                                getResponse.Call.Timestamp +
                                getResponse.Call.Duration -
                                queryCall.Timestamp;
                        }

                        // Remove Pipelined
                        var root = context.GetById(method.Call.ParentId);
                        // Walks up from the grandparent and removes each consecutive ancestor with
                        // the same class and method as the parent, collapsing a repeated chain.
                        // The parent itself is kept.
                        var start = context.GetById(root.Call.ParentId);

                        while (start != null &&
                               root.MethodInfo.ClassName == start.MethodInfo.ClassName &&
                               root.MethodInfo.MethodName == start.MethodInfo.MethodName)
                        {
                            context.Trace.Remove(start.Call, false);
                            start = context.GetById(start.Call.ParentId);
                        }
                    }
                }
            }
            finally
            {
                // Runs on every branch, including the early returns, so the matched connection
                // call never stays in the trace alongside its query record.
                context.Trace.Remove(method.Call, true);
            }
        }

        /// <summary>
        /// Reads the first value of the named argument as an object id. A positive int or long, or
        /// any uint or ulong, is returned as is. Anything else, including a missing argument, a
        /// null pair, zero or a negative value, gives 0, which callers treat as unknown.
        /// </summary>
        private static ulong GetPointerId(MethodPair method, string argumentName)
        {
            var argument = method?.Call.Arguments?.FirstOrDefault(argument => argument.Name == argumentName);
            var value = argument?.Values.FirstOrDefault();

            return value switch
            {
                int intValue when intValue > 0 => (ulong)intValue,
                long longValue when longValue > 0 => (ulong)longValue,
                uint uintValue => uintValue,
                ulong ulongValue => ulongValue,
                _ => 0
            };
        }

        private static string ExtractIndex(Uri uri)
        {
            if (uri.Segments.Length < 2)
                return null;

            var index = uri.Segments[1].Trim('/');

            return index.Length == 0 ? null : index;
        }

        private static string ExtractIndex(string pathAndQuery)
        {
            return !string.IsNullOrWhiteSpace(pathAndQuery) &&
                   Uri.TryCreate("http://localhost/" + pathAndQuery.TrimStart('/'), UriKind.Absolute, out var uri)
                ? ExtractIndex(uri)
                : null;
        }

        /// <summary>
        /// The window runs from the message creation to the end of the transport operation. Without
        /// an operation, it ends 10,000,000 timestamp units after creation
        /// (TimeSpan.FromSeconds(10).Ticks / 10). The latest non-blank get_Host return value inside
        /// the window wins.
        /// </summary>
        private static string FindSafeUriHost(MethodPair requestMessageCreation, MethodPair operation, ITransformerContext context)
        {
            var operationEnd = operation == null
                ? requestMessageCreation.Call.Timestamp + TimeSpan.FromSeconds(10).Ticks / 10
                : operation.Call.Timestamp + QueryOperationDuration.Calculate(operation, context);

            return context.GetAllReadOnly().
                Where(candidate =>
                    candidate.MethodInfo.ClassName == "System.Uri" &&
                    candidate.MethodInfo.MethodName == "get_Host" &&
                    candidate.Call.Timestamp >= requestMessageCreation.Call.Timestamp &&
                    candidate.Call.Timestamp <= operationEnd).
                OrderByDescending(candidate => candidate.Call.Timestamp).
                Select(candidate => candidate.Call.ReturnValue?.Values.FirstOrDefault()?.ToString()).
                FirstOrDefault(host => !string.IsNullOrWhiteSpace(host));
        }

        /// <summary>
        /// An ancestor transport call is preferred. Failing that, it takes the latest matching call
        /// anywhere in the trace that started no later than the message creation.
        /// </summary>
        private static MethodPair FindHttpClientTransportOperation(MethodPair requestMessageCreation, ITransformerContext context)
        {
            var ancestor = context.GetAncestors(requestMessageCreation).
                FirstOrDefault(candidate =>
                    candidate.MethodInfo.ClassName == NestV2ConnectionClassName &&
                    (candidate.MethodInfo.MethodName == RequestMethodName ||
                     candidate.MethodInfo.MethodName == RequestAsyncMethodName ||
                     candidate.MethodInfo.MethodName.StartsWith("RequestAsync:", StringComparison.Ordinal)));

            return ancestor ??
                   context.GetAllReadOnly().
                    Where(candidate =>
                     candidate.MethodInfo.ClassName == NestV2ConnectionClassName &&
                     candidate.Call.Timestamp <= requestMessageCreation.Call.Timestamp &&
                     (candidate.MethodInfo.MethodName == RequestMethodName ||
                      candidate.MethodInfo.MethodName == RequestAsyncMethodName ||
                      candidate.MethodInfo.MethodName.StartsWith("RequestAsync:", StringComparison.Ordinal))).
                        OrderByDescending(candidate => candidate.Call.Timestamp).
                    FirstOrDefault();
        }

        /// <summary>
        /// Without an operation, the end time is the later of the creation's own end and the end of
        /// each RequestAsync state-machine MoveNext that starts at or after creation. Example:
        /// creation at 100 lasting 5, and a MoveNext at 110 lasting 40, give 150 - 100 = 50.
        /// </summary>
        private static long CalculateHttpClientTransportDuration(MethodPair requestMessageCreation, MethodPair operation, ITransformerContext context)
        {
            if (operation != null)
            {
                return QueryOperationDuration.Calculate(operation, context);
            }

            var duration = requestMessageCreation.Call.Timestamp + requestMessageCreation.Call.Duration;
            var stateMachinePrefix = "Elasticsearch.Net.HttpConnection+<RequestAsync>";

            foreach (var candidate in context.GetAllReadOnly().Where(candidate =>
                         candidate.IsAsyncMoveNext() &&
                         candidate.Call.Timestamp >= requestMessageCreation.Call.Timestamp &&
                         candidate.MethodInfo.ClassName.StartsWith(stateMachinePrefix, StringComparison.Ordinal)))
            {
                duration = Math.Max(duration, candidate.Call.Timestamp + candidate.Call.Duration);
            }

            return duration - requestMessageCreation.Call.Timestamp;
        }

        /// <summary>
        /// Returns the first argument with this name and a non-null first value, as a string. It
        /// returns null for a null pair or when no such argument exists.
        /// </summary>
        private static string GetArgument(MethodPair method, string name)
        {
            var argument = method?.Call.Arguments?.FirstOrDefault(argument =>
                argument.Name == name &&
                argument.Values.Count > 0 &&
                argument.Values[0] != null);

            return argument?.Values[0].ToString();
        }

        /// <summary>
        /// A captured method is used only if it parses as an integer, so "1" works but "POST" falls
        /// through to the request data. That data's method or Method value may be a plain int or a
        /// VariableInfo wrapping one. If no number is found the verb is "GET", and an empty path
        /// gives "&lt;unknown&gt;".
        /// </summary>
        private static string BuildCommandText(string capturedHttpMethod, MethodPair requestData, string pathAndQuery)
        {
            int? methodValue = null;

            if (int.TryParse(capturedHttpMethod, out var parsedMethod))
            {
                methodValue = parsedMethod;
            }
            else
            {
                var method = requestData?.Call.Arguments?.FirstOrDefault(
                        argument => argument.Name is "method" or "Method")?.
                    Values.FirstOrDefault();

                if (method is int intMethod)
                {
                    methodValue = intMethod;
                }
                else if (method is VariableInfo info && info.Values.FirstOrDefault() is int infoMethod)
                {
                    methodValue = infoMethod;
                }
            }

            var httpMethod = methodValue.HasValue ? ((ElasticSearchNetHttpMethod)methodValue.Value).ToString() : "GET";

            return string.IsNullOrEmpty(pathAndQuery) ? "<unknown>" : $"{httpMethod} {pathAndQuery}";
        }

        #endregion

        /// <summary>
        /// Maps captured integer method values to verb names through ToString. A value outside 0 to
        /// 4 prints as its number, for example "7".
        /// </summary>
        private enum ElasticSearchNetHttpMethod
        {
            GET = 0,
            POST = 1,
            PUT = 2,
            DELETE = 3,
            HEAD = 4
        }
    }
}
