using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

/// <summary>
/// Renames generic Invoke/InvokeAsync middleware call nodes to include the middleware type name.
/// </summary>
/// <remarks>
/// Without this transformer every middleware appears as a bare "Invoke" node in the UI tree.
/// After renaming, e.g. "ElrolixErrorMiddleware.Invoke" is shown, making the pipeline self-documenting.
/// The class name is derived by stripping any generic type parameters (backtick suffix) and
/// any namespace qualifiers so that only the simple type name remains.
/// </remarks>
public sealed class NameMiddlewareInvocations : ITraceTransformer
{
    /// <summary>
    /// Claims any method whose name is "Invoke" or "InvokeAsync" AND whose simple class name
    /// ends with "Middleware" (case-sensitive).
    /// </summary>
    public bool Handles(MethodPair method)
    {
        if (method?.MethodInfo == null)
        {
            return false;
        }
        if (method.MethodInfo.MethodName != "Invoke" && method.MethodInfo.MethodName != "InvokeAsync")
        {
            return false;
        }
        var className = GetMiddlewareName(method.MethodInfo.ClassName);
        // Ordinal comparison makes the suffix match case-sensitive and independent of the current
        // culture.
        return className.EndsWith("Middleware", StringComparison.Ordinal);
    }

    /// <summary>
    /// Renames the method node from "Invoke" to "MiddlewareTypeName.Invoke".
    /// </summary>
    public void Transform(MethodPair method, ITransformerContext context)
    {
        var methodInfo           = method.MethodInfo;
        // Renames in place and gives no protection against repeated runs; a second run on the same
        // node would add the prefix again.
        methodInfo.MethodName    = GetMiddlewareName(methodInfo.ClassName) + "." + methodInfo.MethodName;
    }

    /// <summary>
    /// Strips namespace prefix, nested-class prefix, and generic type-parameter suffix
    /// from a fully-qualified CLR type name to produce a concise display name.
    /// </summary>
    /// <example>
    /// MyApp.Middleware+ElrolixMiddleware`1 → ElrolixMiddleware
    /// </example>
    private static string GetMiddlewareName(string className)
    {
        if (string.IsNullOrEmpty(className))
        {
            return string.Empty;
        }

        var namespaceEnd   = className.LastIndexOf('.');
        var nestedTypeEnd  = className.LastIndexOf('+');
        // Whichever separator comes last, '.' or '+', marks where the simple name starts; -1 means
        // the name has no qualifier.
        var typeNameStart  = Math.Max(namespaceEnd, nestedTypeEnd);

        var typeName       = typeNameStart >= 0 ? className.Substring(typeNameStart + 1) : className;

        // Remove generic arity suffix (e.g. ElrolixMiddleware`1 → ElrolixMiddleware)
        var backtickIndex  = typeName.IndexOf('`');

        // A backtick at index 0 would leave an empty name, so the name is kept unchanged in that
        // case.
        return backtickIndex > 0 ? typeName.Substring(0, backtickIndex) : typeName;
    }
}
