/*
 * Convert copies the bundle's own fields and hands each trace to ConvertTrace. ConvertTrace
 * indexes the trace's non-removed calls by parent id and starts ConvertCall at each root.
 * ConvertCall descends depth-first and shares one visited set across all roots of that trace. Each
 * call variant resolves its method, exception, query or external call against the trace's own
 * lists. ConvertVariable turns arguments and return values into the same shape and recurses into
 * values that are themselves variables. Every collection is materialised with ToList, so the
 * returned graph holds finished lists rather than deferred queries.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Converters;

/// <summary>
/// A readable form of a bundle for debug dumps, to be rendered as JSON: enums by name, methods by
/// name, and each trace's calls as a tree.
/// </summary>
public static class BundleConverter
{
    public static object Convert(DetailsBundle bundle)
    {
        return new
        {
            bundle.Key,
            bundle.ProcessId,
            ProcessType = bundle.ProcessType.ToString(),
            bundle.Metadata,
            Traces = bundle.Traces.Select(ConvertTrace).ToList()
        };
    }

    private static object ConvertTrace(ITraceDetails trace)
    {
        // Non-HTTP traces give null here, so their Http property renders as null.
        var http = trace as HttpTraceDetails;
        // Both the lookup and the id set leave out removed calls. A child of a removed call
        // therefore becomes a root: if call 5 is removed and call 7 has ParentId 5, then 5 is not
        // in ids, and 7 is listed at the top level.
        var children = trace.Calls.Where(c => !c.Removed).ToLookup(c => c.ParentId);
        var ids = trace.Calls.Where(c => !c.Removed).Select(c => c.Id).ToHashSet();
        // One set per trace, shared by every root, so a call already converted under one root is
        // not converted again under another.
        var visited = new HashSet<int>();
        return new
        {
            trace.Key,
            trace.ThreadId,
            trace.DisplayName,
            trace.Timestamp,
            Frequency = (long)trace.Frequency,
            trace.Duration,
            LanguageType = trace.LanguageType.ToString(),
            Runtime = trace.RuntimeDetails == null ? null : trace.RuntimeDetails.GetType().Name + " " + trace.RuntimeDetails.RuntimeVersion,
            TerminationReason = trace.TerminationReason.ToString(),
            ThreadingStyle = trace.ThreadingStyle.ToString(),
            trace.OperationId,
            trace.IsPrimaryThread,
            Http = http == null ? null : new { http.Verb, http.Url, http.WildcardedUrl, http.StatusCode },
            Tags = trace.Tags?.TagSet,
            Queries = trace.Queries.Select(q => new { q.QueryId, q.Provider, q.Host, q.Database, q.CommandText }).ToList(),
            ExternalCalls = trace.ExternalCalls.Select(e => new { e.CallId, e.HttpVerb, e.Url, e.StatusCode }).ToList(),
            Exceptions = trace.Exceptions.Select(e => new { e.ExceptionId, e.ClassName }).ToList(),
            // Roots are the calls whose parent is not in the trace; a call is shown once even if the
            // parent links loop.
            Calls = trace.Calls.Where(c => !c.Removed && !ids.Contains(c.ParentId))
                .Select(c => ConvertCall(trace, c, children, visited)).ToList()
        };
    }

    /// <summary>
    /// Indexing an ILookup with a key it lacks yields an empty sequence, so a leaf call gets an
    /// empty Calls list rather than null.
    /// </summary>
    private static object ConvertCall(ITraceDetails trace, ProfiledCall call, ILookup<int, ProfiledCall> children, HashSet<int> visited)
    {
        // The call is marked before its children are visited, so a child that is already marked is
        // skipped instead of being recursed into again.
        visited.Add(call.Id);
        // The children are converted before the switch, so every variant below carries the same
        // nested list.
        var calls = children[call.Id].Where(c => !visited.Contains(c.Id)).Select(c => ConvertCall(trace, c, children, visited)).ToList();
        return call switch
        {
            ProfiledMethodCall method => new
            {
                method.Id,
                Method = trace.FindMethodInfo(method.FunctionId)?.FullName ?? "#" + method.FunctionId,
                method.Timestamp,
                method.Duration,
                Source = method.Source.ToString(),
                Arguments = method.Arguments?.Select(ConvertVariable).ToList(),
                ReturnValue = ConvertVariable(method.ReturnValue),
                Tags = method.Tags?.TagSet,
                Calls = calls
            },
            ProfiledThreadCall thread => new
            {
                thread.Id,
                Thread = thread.ThreadCorrelator,
                thread.ThreadId,
                ThreadingStyle = thread.ThreadingStyle.ToString(),
                thread.SourceMethod,
                thread.Timestamp,
                thread.Duration,
                Tags = thread.Tags?.TagSet,
                Calls = calls
            },
            ProfiledExceptionCall exception => new
            {
                exception.Id,
                Exception = trace.Exceptions.Find(e => e.ExceptionId == exception.ExceptionId)?.ClassName,
                exception.CorrelationId,
                exception.Timestamp,
                Tags = exception.Tags?.TagSet,
                Calls = calls
            },
            ProfiledQueryCall query => new
            {
                query.Id,
                Query = trace.Queries.Find(q => q.QueryId == query.QueryId)?.CommandText,
                query.Timestamp,
                query.Duration,
                Tags = query.Tags?.TagSet,
                Calls = calls
            },
            ProfiledExternalCall external => new
            {
                external.Id,
                External = trace.ExternalCalls.Find(e => e.CallId == external.CallId)?.Url,
                external.Timestamp,
                external.Duration,
                Tags = external.Tags?.TagSet,
                Calls = calls
            },
            _ => new { call.Id, call.Timestamp, call.Duration, Calls = calls }
        };
    }

    private static object ConvertVariable(VariableInfo variable)
    {
        // Methods without a return value pass null here, which renders as null.
        if (variable == null)
        {
            return null;
        }

        // Values that are themselves VariableInfo are converted recursively, so nested objects and
        // arrays take the same shape. Any other value is passed through unchanged.
        return new
        {
            variable.Name,
            variable.ClassName,
            Type = variable.Type.ToString(),
            Values = variable.Values.Select(v => v is VariableInfo nested ? ConvertVariable(nested) : v).ToList()
        };
    }
}
