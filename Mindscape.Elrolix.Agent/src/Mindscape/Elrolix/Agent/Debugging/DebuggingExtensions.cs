/*
 * Formats a trace's profiled method calls one per line as id:Class.Method, looking up each call's
 * method by function id. A call with no matching method prints "not found", and other call types
 * are skipped.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Debugging;

public static class DebuggingExtensions
{
    public static string ToDebugString(this ITraceDetails trace)
    {
        var encodedCalls = trace.Calls.OfType<ProfiledMethodCall>()
            .Select(x => new {id = x.Id, method = trace.FindMethodInfo(x.FunctionId)})
            .Select(x => x.method != null ? $"{x.id}:{x.method.ClassName}.{x.method.MethodName}" : "not found");
        
        return string.Join("\n", encodedCalls);
    }
}
