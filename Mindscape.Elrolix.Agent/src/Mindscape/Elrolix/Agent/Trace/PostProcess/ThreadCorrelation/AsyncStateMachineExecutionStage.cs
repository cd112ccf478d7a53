/*
 * Describes one stage of an async state machine's execution, anchored on the parsed frame where
 * the stage begins. Start time, root call id and owning thread key are read through that frame.
 * Task instance id is copied from it at construction, while end time, execution context and state
 * machine are set later.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class AsyncStateMachineExecutionStage
{
    public AsyncStateMachineExecutionStage(ParsedFrame owningFrame)
    {
        if (owningFrame == null)
        {
            throw new ArgumentNullException(nameof(owningFrame));
        }

        OwningFrame = owningFrame;
        TaskInstanceId = owningFrame.TaskInstanceId;
    }

    public ParsedFrame OwningFrame { get; }
    public long TaskInstanceId { get; set; }
    public long ExecutionContextId { get; set; }
    public int RootCallId => OwningFrame.Call.Id;
    public long StartedAt => OwningFrame.Timestamp;
    public long EndedAt { get; set; }

    /// <summary>
    /// Excluded from Newtonsoft.Json serialization.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public AsyncStateMachineInfo StateMachine { get; set; }

    public string OwningThreadKey => OwningFrame.OwningTrace.Key;

    /// <summary>
    /// Clamped to 0 when EndedAt is unset or is not after StartedAt.
    /// </summary>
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
