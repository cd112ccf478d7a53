using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// SET_INFO2: SET_INFO plus the source the profiler assigns to the method.
/// </summary>
public class MethodInfo2Command : MethodInfoCommand
{
    public MethodInfo2Command(int processId, int threadId, long timestamp, int functionId, string? className, string? methodName, MethodCallSource source)
        : base(CommandType.SET_INFO2, processId, threadId, timestamp, functionId, className, methodName)
    {
        Source = source;
    }

    public MethodCallSource Source { get; }

    protected override string Details => $"{base.Details} ({Source})";
}
