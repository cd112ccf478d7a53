/*
 * Turns the agent's startup-hook and background-scope bridge calls into display markers, or
 * removes them. A scope start is always renamed to a background operation scope. A request start
 * is renamed to a request scope only when no other visible real call remains; otherwise it is
 * removed. A scope completion tags its nearest ancestor outside the agent's bridge namespace as
 * the background scope owner, and the completion itself is removed. Any other hook call is
 * removed. A renamed marker loses its class name, arguments and return value, and gets the
 * internal source.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners;

/// <summary>
/// Rewrites Elrolix's automatic outer markers into display names for the viewer's request lane.
/// </summary>
public sealed class CleanAutomaticRequestMarkers : ITraceTransformer
{
    /// <summary>
    /// MarkBackgroundScopeOwner adds this tag to the caller that owns a completed background scope.
    /// </summary>
    internal const string BackgroundScopeOwnerTag = "__elrolix_internal_background_scope_owner";
    internal const string StartupHookClassName = "StartupHook";
    internal const string StartupHookNamespace = "Elrolix.Apm.StartupHook.";
    internal const string AutomaticRequestScopeMethodName = "ASP.NET Core Request Scope";
    internal const string BackgroundOperationScopeMethodName = "Background Operation Scope";

    public bool Handles(MethodPair method)
    {
        var className = method?.MethodInfo?.ClassName;
        return string.Equals(className, StartupHookClassName, StringComparison.Ordinal)
            || className?.StartsWith(StartupHookNamespace, StringComparison.Ordinal) == true
            || string.Equals(className, "Mindscape.Elrolix4Net.BackgroundScopeBridge", StringComparison.Ordinal);
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        var isRequestStart = string.Equals(method.MethodInfo.MethodName, "ReportRequestStarted", StringComparison.Ordinal);
        var isBackgroundScope = string.Equals(method.MethodInfo.MethodName, "ReportScopeStarted", StringComparison.Ordinal);
        var isBackgroundScopeCompletion = string.Equals(method.MethodInfo.ClassName, "Mindscape.Elrolix4Net.BackgroundScopeBridge", StringComparison.Ordinal)
            && string.Equals(method.MethodInfo.MethodName, "ReportScopeCompleted", StringComparison.Ordinal);

        if (isBackgroundScopeCompletion)
        {
            MarkBackgroundScopeOwner(method, context);
            context.Trace.Remove(method.Call);
            return;
        }

        // The request start is skipped if HasVisibleNonInfrastructureCall finds any live call that
        // is neither a hook call nor a named internal-source call.
        if (isBackgroundScope || (isRequestStart && !HasVisibleNonInfrastructureCall(method, context)))
        {
            method.MethodInfo.ClassName = string.Empty;
            method.MethodInfo.MethodName = isBackgroundScope
                ? BackgroundOperationScopeMethodName
                : AutomaticRequestScopeMethodName;
            method.Call.Arguments = null;
            method.Call.ReturnValue = null;
            method.Call.Source = MethodCallSource.ElrolixInternal;
        }
        else
        {
            context.Trace.Remove(method.Call);
        }
    }

    private static void MarkBackgroundScopeOwner(MethodPair completion, ITransformerContext context)
    {
        // The walk climbs ParentId links past every class in the "Mindscape.Elrolix4Net."
        // namespace. It stops at the first ancestor outside that namespace, or at null when it
        // runs out of parents.
        var parent = context.GetById(completion.Call.ParentId);
        while (parent is not null
            && IsElrolixInfrastructure(parent.MethodInfo.ClassName))
        {
            parent = context.GetById(parent.Call.ParentId);
        }

        // No tag is added when there is no such ancestor. No tag is added when the ancestor is
        // already a renamed background scope marker, which has an empty class name and the
        // background scope method name.
        if (parent is null
            || (string.IsNullOrEmpty(parent.MethodInfo.ClassName)
                && string.Equals(parent.MethodInfo.MethodName, BackgroundOperationScopeMethodName, StringComparison.Ordinal)))
        {
            return;
        }

        // A call may carry no tag collection yet, so one is created before the owner tag is added.
        parent.Call.Tags ??= new TagCollection();
        parent.Call.Tags.Add(BackgroundScopeOwnerTag);
    }

    private static bool IsElrolixInfrastructure(string className)
    {
        return string.Equals(className, "Mindscape.Elrolix4Net.BackgroundScopeBridge", StringComparison.Ordinal)
            || className?.StartsWith("Mindscape.Elrolix4Net.", StringComparison.Ordinal) == true;
    }

    private static bool HasVisibleNonInfrastructureCall(MethodPair requestStart, ITransformerContext context)
    {
        // The scan covers every call in the context, skips the request start itself and any call
        // already removed, and returns true at the first call that counts as real.
        foreach (var method in context.GetAll())
        {
            if (ReferenceEquals(method.Call, requestStart.Call) || method.Call.Removed)
            {
                continue;
            }

            var className = method.MethodInfo?.ClassName;
            var isElrolix = string.Equals(className, "StartupHook", StringComparison.Ordinal)
                || className?.StartsWith("Elrolix.Apm.StartupHook.", StringComparison.Ordinal) == true
                || string.Equals(className, "Mindscape.Elrolix4Net.BackgroundScopeBridge", StringComparison.Ordinal);
            // Only internal-source calls that still have a class name count as agent calls. A
            // marker renamed earlier has an empty class name, so it counts as a real call, and a
            // request start handled after it is removed.
            var isSyntheticElrolixRoot = method.Call.Source == MethodCallSource.ElrolixInternal
                && !string.IsNullOrEmpty(className);

            if (!isElrolix && !isSyntheticElrolixRoot)
            {
                return true;
            }
        }

        return false;
    }
}
