/*
 * Describes an async state machine through its entrypoint method frame. Name, process and start
 * time come from that frame, the end time comes from an optional EndPoint frame, and the list of
 * execution stages starts empty and is filled by other code.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class AsyncStateMachineInfo
{
    public bool Inlined { get; set; } = true;
    public List<AsyncStateMachineExecutionStage> ExecutionStages { get; } = new();

    public AsyncStateMachineInfo(ParsedFrame entrypoint)
    {
        if (entrypoint == null)
        {
            throw new ArgumentNullException(nameof(entrypoint));
        }

        // Only method frames can be entrypoints; any other call type throws ArgumentException.
        if (entrypoint.CallType != Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.ProfiledCallType.Method)
        {
            throw new ArgumentException("Entrypoint is not a method call");
        }

        EntryPoint = entrypoint;
        // Task instance id is read from the first return value slot only when the return is an
        // object type and the value is positive; otherwise it stays 0.
        if (entrypoint.MethodCall.ReturnValue != null &&
            entrypoint.MethodCall.ReturnValue.Type == Mindscape.Elrolix.APM.Messages.VariableType.Object &&
            (long) entrypoint.MethodCall.ReturnValue.GetValue(0) > 0)
        {
            TaskInstanceId = (long) entrypoint.MethodCall.ReturnValue.GetValue(0);
        }
        // Ordinal prefix match on the class name, so "System." counts, but "SystemX" or a
        // lowercase "system." does not.
        IsSystem = entrypoint.MethodInfo.ClassName.StartsWith("System.", StringComparison.Ordinal);
    }

    public string Name => EntryPoint.MethodInfo.FullName;
    public ParsedFrame EntryPoint { get; }
    public ParsedFrame EndPoint { get; set; }
    public long StartedAt => EntryPoint.Timestamp;
    /// <summary>
    /// The end is the EndPoint frame's timestamp plus its call duration: a timestamp of 150 with a
    /// duration of 20 gives 170, and with a StartedAt of 100 the Duration is 70. With no EndPoint
    /// it is 0, which Duration clamps to 0.
    /// </summary>
    public long EndedAt
    {
        get
        {
            if (EndPoint != null)
            {
                return EndPoint.Timestamp + EndPoint.Call.Duration;
            }

            return 0;
        }
    }

    public long ExecutionContextId { get; set; }
    public long TaskInstanceId { get; set; }
    public bool IsSystem { get; }
    public int ProcessId => EntryPoint.OwningTrace.ProcessId;

    public long Duration
    {
        get
        {
            if (EndedAt > StartedAt)
            {
                return EndedAt - StartedAt;
            }

            return 0;
        }
    }
}
