/*
 * Wraps an ITraceTransformer with route descriptors and requirement flags, while Handles and
 * Transform still pass straight to the wrapped transformer. Each factory builds one route per name
 * it is given, and the constructor rejects a null inner transformer and a null or empty route
 * list, so calling a factory with no names throws. TraceTransformerRoute stores null for the name
 * part a route does not use. The routes, the flags and the inner transformer are exposed as
 * internal properties.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers;

internal sealed class RoutedTraceTransformer : ITraceTransformer
{
    private readonly ITraceTransformer _inner;

    /// <summary>
    /// The empty check runs after the fields are set, but throwing still aborts construction.
    /// </summary>
    private RoutedTraceTransformer(ITraceTransformer inner, TraceTransformerRoute[] routes,
        bool mayChangeRoutingKeys = false, bool requiresArguments = false, bool requiresInstanceId = false)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        Routes = routes ?? throw new ArgumentNullException(nameof(routes));
        MayChangeRoutingKeys = mayChangeRoutingKeys;
        RequiresArguments = requiresArguments;
        RequiresInstanceId = requiresInstanceId;
        if (routes.Length == 0)
        {
            throw new ArgumentException("At least one route is required.", nameof(routes));
        }
    }

    internal IReadOnlyList<TraceTransformerRoute> Routes { get; }
    internal ITraceTransformer Inner => _inner;

    internal bool MayChangeRoutingKeys { get; }

    internal bool RequiresArguments { get; }

    internal bool RequiresInstanceId { get; }

    /// <summary>
    /// With no Call, the argument requirement fails because the null count is not greater than 0,
    /// but the instance check passes because null is not equal to 0.
    /// </summary>
    internal bool MeetsCallRequirements(MethodPair method)
        => (!RequiresInstanceId || method.Call?.InstanceId != 0)
           && (!RequiresArguments || method.Call?.Arguments?.Count > 0);

    /// <summary>
    /// Each (class, method) pair becomes one exact route, and a null in either part throws.
    /// </summary>
    internal static ITraceTransformer ForExactCalls(ITraceTransformer inner,
        params (string ClassName, string MethodName)[] calls)
    {
        var routes = new TraceTransformerRoute[calls.Length];
        for (var i = 0; i < calls.Length; i++)
        {
            routes[i] = TraceTransformerRoute.Exact(calls[i].ClassName, calls[i].MethodName);
        }

        return new RoutedTraceTransformer(inner, routes);
    }

    internal static ITraceTransformer ForClasses(ITraceTransformer inner, params string[] classNames)
    {
        var routes = new TraceTransformerRoute[classNames.Length];
        for (var i = 0; i < classNames.Length; i++)
        {
            routes[i] = TraceTransformerRoute.Class(classNames[i]);
        }

        return new RoutedTraceTransformer(inner, routes);
    }

    internal static ITraceTransformer ForMethods(ITraceTransformer inner, params string[] methodNames)
    {
        var routes = new TraceTransformerRoute[methodNames.Length];
        for (var i = 0; i < methodNames.Length; i++)
        {
            routes[i] = TraceTransformerRoute.Method(methodNames[i]);
        }

        return new RoutedTraceTransformer(inner, routes);
    }

    internal static ITraceTransformer ForClassPrefixes(ITraceTransformer inner, params string[] classNamePrefixes)
    {
        var routes = new TraceTransformerRoute[classNamePrefixes.Length];
        for (var i = 0; i < classNamePrefixes.Length; i++)
        {
            routes[i] = TraceTransformerRoute.ClassPrefix(classNamePrefixes[i]);
        }

        return new RoutedTraceTransformer(inner, routes);
    }

    internal static ITraceTransformer ForMethodSuffixes(ITraceTransformer inner, params string[] methodNameSuffixes)
    {
        var routes = new TraceTransformerRoute[methodNameSuffixes.Length];
        for (var i = 0; i < methodNameSuffixes.Length; i++)
        {
            routes[i] = TraceTransformerRoute.MethodSuffix(methodNameSuffixes[i]);
        }

        return new RoutedTraceTransformer(inner, routes);
    }

    /// <summary>
    /// This is the only factory that can set mayChangeRoutingKeys, and it takes routes built by the
    /// caller.
    /// </summary>
    internal static ITraceTransformer ForRoutes(ITraceTransformer inner, bool mayChangeRoutingKeys,
        params TraceTransformerRoute[] routes)
        => new RoutedTraceTransformer(inner, routes, mayChangeRoutingKeys);

    /// <summary>
    /// This is the only factory that sets the argument and instance-id requirements; its routes
    /// match those of ForExactCalls.
    /// </summary>
    internal static ITraceTransformer ForExactCallsRequiringArgumentsAndInstance(ITraceTransformer inner,
        params (string ClassName, string MethodName)[] calls)
    {
        var routes = new TraceTransformerRoute[calls.Length];
        for (var i = 0; i < calls.Length; i++)
        {
            routes[i] = TraceTransformerRoute.Exact(calls[i].ClassName, calls[i].MethodName);
        }

        return new RoutedTraceTransformer(inner, routes, requiresArguments: true, requiresInstanceId: true);
    }

    public bool Handles(MethodPair method) => _inner.Handles(method);

    public void Transform(MethodPair method, ITransformerContext context) => _inner.Transform(method, context);
}

/// <summary>
/// Exact routes carry both names, Class and ClassPrefix carry only ClassName, and Method and
/// MethodSuffix carry only MethodName. The flags are set only by ClassPrefix and MethodSuffix.
/// </summary>
internal readonly struct TraceTransformerRoute
{
    private TraceTransformerRoute(string className, string methodName, bool isClassPrefix = false,
        bool isMethodSuffix = false)
    {
        ClassName = className;
        MethodName = methodName;
        IsClassPrefix = isClassPrefix;
        IsMethodSuffix = isMethodSuffix;
    }

    internal string ClassName { get; }

    internal string MethodName { get; }

    internal bool IsClassPrefix { get; }

    internal bool IsMethodSuffix { get; }

    /// <summary>
    /// Each factory throws ArgumentNullException for a null name, so the only null parts are the
    /// ones it sets itself.
    /// </summary>
    internal static TraceTransformerRoute Exact(string className, string methodName) =>
        new(className ?? throw new ArgumentNullException(nameof(className)),
            methodName ?? throw new ArgumentNullException(nameof(methodName)));

    internal static TraceTransformerRoute Class(string className) =>
        new(className ?? throw new ArgumentNullException(nameof(className)), null);

    internal static TraceTransformerRoute Method(string methodName) =>
        new(null, methodName ?? throw new ArgumentNullException(nameof(methodName)));

    internal static TraceTransformerRoute ClassPrefix(string classNamePrefix) =>
        new(classNamePrefix ?? throw new ArgumentNullException(nameof(classNamePrefix)), null, true);

    internal static TraceTransformerRoute MethodSuffix(string methodNameSuffix) =>
        new(null, methodNameSuffix ?? throw new ArgumentNullException(nameof(methodNameSuffix)), false, true);
}
