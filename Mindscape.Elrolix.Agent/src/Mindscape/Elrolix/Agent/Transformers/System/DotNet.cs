/*
 * Tags System.* and Microsoft.AspNetCore.* calls with a source category: Console calls as Console,
 * Thread calls and Task.Delay as Thread, and every other matched call as Dotnet. Task.Delay also
 * has its child calls removed from the trace, so only the delay itself remains.
 */
using System;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.DotNetSystem;

public class DotNet : ITraceTransformer
{
    internal const string DotNetSystemPrefix = "System.";

    internal const string AspDotNetCorePrefix = "Microsoft.AspNetCore.";

    internal const string ConsoleClassName = "System.Console";

    internal const string ThreadClassName = "System.Threading.Thread";

    internal const string TaskClassName = "System.Threading.Tasks.Task";

    internal const string DelayMethodName = "Delay";

    public bool Handles(MethodPair method)
    {
        // Ordinal prefix matching is case-sensitive, so only exact namespace casing is handled.
        return method.MethodInfo.ClassName.StartsWith(DotNetSystemPrefix, StringComparison.Ordinal) ||
               method.MethodInfo.ClassName.StartsWith(AspDotNetCorePrefix, StringComparison.Ordinal);
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Each branch returns early so a call receives exactly one source; the Dotnet default
        // applies only when no specific class matched.
        if (method.MethodInfo.ClassName == ConsoleClassName)
        {
            method.Call.Source = MethodCallSource.Console;
            return;
        }

        if (method.MethodInfo.ClassName == ThreadClassName)
        {
            method.Call.Source = MethodCallSource.Thread;
            return;
        }

        if (method.MethodInfo.ClassName == TaskClassName && method.MethodInfo.MethodName == DelayMethodName)
        {
            method.Call.Source = MethodCallSource.Thread;
            // Children are found by this call's id, and each one is removed, leaving the Delay
            // call as a leaf.
            foreach (var child in context.Trace.GetChildrenByParentId(method.Call.Id))
            {
                context.Trace.Remove(child);
            }
            
            return;
        }

        method.Call.Source = MethodCallSource.Dotnet;
    }
}
