/*
 * A method call in a trace's call tree. Push opens it and Pop closes it.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledMethodCall : ProfiledCall
{
    /// <summary>
    /// Resolved through FindMethodInfo. TraceDetails rewrites it when an assigned function id
    /// moves.
    /// </summary>
    public int FunctionId { get; set; }

    public ulong InstanceId { get; init; }

    public bool HasOperationId { get; init; }

    public List<VariableInfo> Arguments { get; set; }

    public VariableInfo ReturnValue { get; set; }

    public MethodCallSource Source { get; set; }

    /// <summary>
    /// Set by Pop. A tail end leaves the trace unfinalized.
    /// </summary>
    public bool IsTail { get; set; }

    public int ErrorCount { get; set; }

    public int InstanceCount { get; init; }

    public long MinDuration { get; init; }

    public long MaxDuration { get; init; }

    public long ProcessingDuration { get; init; }
}
