namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// A point where work leaves one thread for another. Exit and entry points are paired by
/// ThreadCorrelator, "executionContextId:callbackId".
/// </summary>
public class ProfiledThreadCall : ProfiledCall
{
    private ulong _executionContextId;
    private ulong _callbackId;

    public ulong ExecutionContextId { get => _executionContextId; init => _executionContextId = value; }

    public ulong CallbackId { get => _callbackId; init => _callbackId = value; }

    public ulong ContinuationId { get; init; }

    public ulong CompletedTaskId { get; init; }

    public string ThreadCorrelator => _executionContextId + ":" + _callbackId;

    public int ThreadId { get; set; }

    public int SequenceNo { get; set; }

    public ThreadingStyle ThreadingStyle { get; set; }

    public string SourceMethod { get; set; }

    public long DurationToNextNeighbour { get; init; }

    public bool CorrelatesWithASingleThread { get; init; }

    public bool MatchedWithEntryPoint { get; set; }

    /// <summary>
    /// The trace this exit point lives in.
    /// </summary>
    public ITraceDetails OwningThread { get; init; }

    public void UpdateThreadCorrelator(ulong executionContextId, ulong callbackId)
    {
        _executionContextId = executionContextId;
        _callbackId = callbackId;
    }
}
