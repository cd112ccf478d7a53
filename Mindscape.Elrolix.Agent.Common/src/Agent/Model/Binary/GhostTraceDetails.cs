/*
 * Copies a trace's header fields into a fresh TraceDetails. When the source is a concrete
 * TraceDetails, it also replays the source's open calls onto that copy, so they are recorded and
 * left open. Every member after the constructor forwards to the inner trace, so code holding an
 * ITraceDetails drives the ghost exactly as it would a trace. The constructor reads the source's
 * call stack and method infos, so it must run while the source still has them.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.Binary;

/// <summary>
/// Stands in for a trace that was terminated while calls were still open. It starts with copies of
/// those open calls, so the thread's remaining commands close them here instead of starting new
/// traces, and the ghost is dropped when its bundle is filtered. It is not a TraceDetails, so
/// builders never report it as a thread.
/// </summary>
public class GhostTraceDetails : ITraceDetails
{
    /// <summary>
    /// The only state the ghost holds; every property and method reads or writes this inner trace.
    /// </summary>
    private readonly TraceDetails _trace;

    /// <summary>
    /// Takes the source's details and its open calls; built before the source is terminated.
    /// </summary>
    public GhostTraceDetails(ITraceDetails source)
    {
        // Fields not listed here, such as Duration, TerminationReason, Tags, UserId and Finalized,
        // start at whatever a new TraceDetails holds.
        _trace = new TraceDetails(source.ProcessId, source.ThreadId, source.SequenceNo, source.ApiKey)
        {
            Timestamp = source.Timestamp,
            Frequency = source.Frequency,
            LanguageType = source.LanguageType,
            RuntimeDetails = source.RuntimeDetails,
            OperationId = source.OperationId,
            OperationIdConflict = source.OperationIdConflict,
            InTransaction = source.InTransaction,
            Discard = source.Discard
        };

        // Only a concrete TraceDetails exposes its call stack; any other source yields a ghost
        // with copied header fields and no calls.
        if (source is not TraceDetails details)
        {
            return;
        }

        var openCalls = details.CopyCallStack();
        // Walks the copy from its last entry to its first; each Push lands above the previous one,
        // so the copy's first entry ends up on top of the ghost's stack.
        for (var i = openCalls.Count - 1; i >= 0; i--)
        {
            var openCall = openCalls[i];
            // The method info goes in before its call, so the ghost can name calls whose begin it
            // never saw.
            _trace.Add(source.FindMethodInfo(openCall.FunctionId));
            // A new call with only function id, instance id, source and timestamp; arguments and
            // other fields of the open call are not carried over.
            var call = new ProfiledMethodCall
            {
                FunctionId = openCall.FunctionId,
                InstanceId = openCall.InstanceId,
                Source = openCall.Source,
                Timestamp = openCall.Timestamp
            };
            _trace.Add(call);
            // Push makes the recorded call open, so a later Pop on this thread has a call to end.
            _trace.Push(call);
        }
    }

    public int ProcessId => _trace.ProcessId;
    /// <summary>
    /// ThreadId, unlike ProcessId and SequenceNo, can be reassigned after construction.
    /// </summary>
    public int ThreadId { get => _trace.ThreadId; set => _trace.ThreadId = value; }
    public int SequenceNo => _trace.SequenceNo;
    public string ApiKey => _trace.ApiKey;
    public string Key => _trace.Key;
    public string DisplayName => _trace.DisplayName;
    public string WildcardedDisplayName => _trace.WildcardedDisplayName;
    public DateTime Timestamp => _trace.Timestamp;
    public TraceFrequency Frequency { get => _trace.Frequency; set => _trace.Frequency = value; }
    public long Duration { get => _trace.Duration; set => _trace.Duration = value; }
    public LanguageType LanguageType { get => _trace.LanguageType; set => _trace.LanguageType = value; }
    public RuntimeDetails RuntimeDetails { get => _trace.RuntimeDetails; set => _trace.RuntimeDetails = value; }
    public TerminationReason TerminationReason { get => _trace.TerminationReason; set => _trace.TerminationReason = value; }
    /// <summary>
    /// ThreadType has no setter here, so it stays whatever the inner TraceDetails reports.
    /// </summary>
    public TraceThreadType ThreadType => _trace.ThreadType;
    public ThreadingStyle ThreadingStyle { get => _trace.ThreadingStyle; set => _trace.ThreadingStyle = value; }
    public ulong OperationId { get => _trace.OperationId; set => _trace.OperationId = value; }
    public bool OperationIdConflict { get => _trace.OperationIdConflict; set => _trace.OperationIdConflict = value; }
    public bool Discard { get => _trace.Discard; set => _trace.Discard = value; }
    public bool Finalized { get => _trace.Finalized; set => _trace.Finalized = value; }
    public bool InTransaction { get => _trace.InTransaction; set => _trace.InTransaction = value; }
    public bool IsBackgroundOperation { get => _trace.IsBackgroundOperation; set => _trace.IsBackgroundOperation = value; }
    public bool IsPrimaryThread { get => _trace.IsPrimaryThread; set => _trace.IsPrimaryThread = value; }
    public string ContextId { get => _trace.ContextId; set => _trace.ContextId = value; }
    public string UserId { get => _trace.UserId; set => _trace.UserId = value; }
    public string Version { get => _trace.Version; set => _trace.Version = value; }
    public TagCollection Tags { get => _trace.Tags; set => _trace.Tags = value; }

    public List<ProfiledCall> Calls => _trace.Calls;
    public List<ProfiledMethodInfo> Methods => _trace.Methods;
    public List<ProfiledQueryInfo> Queries => _trace.Queries;
    public List<ProfiledExternalCallInfo> ExternalCalls => _trace.ExternalCalls;
    public List<ProfiledExceptionDetails> Exceptions => _trace.Exceptions;
    public ProfiledMethodCall EntryPoint => _trace.EntryPoint;

    public void Add(ProfiledCall call) => _trace.Add(call);
    public void Add(ProfiledMethodInfo info) => _trace.Add(info);
    public void Add(ProfiledQueryInfo info) => _trace.Add(info);
    public void Add(ProfiledExternalCallInfo info) => _trace.Add(info);
    public void Add(ProfiledExceptionDetails info) => _trace.Add(info);
    /// <summary>
    /// Edits and stack operations act on the inner trace, including on the calls the constructor
    /// replayed.
    /// </summary>
    public void Remove(ProfiledCall call, bool includeChildren = false) => _trace.Remove(call, includeChildren);
    public void CleanRemovedCalls() => _trace.CleanRemovedCalls();
    public void InsertBefore(ProfiledCall newCall, ProfiledCall existingCall) => _trace.InsertBefore(newCall, existingCall);
    public ProfiledMethodInfo FindMethodInfo(int functionId) => _trace.FindMethodInfo(functionId);
    public ProfiledCall GetCallById(int id) => _trace.GetCallById(id);
    public List<ProfiledCall> GetChildrenByParentId(int parentId) => _trace.GetChildrenByParentId(parentId);
    public bool HasCallWithInstanceId(ulong instanceId) => _trace.HasCallWithInstanceId(instanceId);
    public void SetEntryPoint(int callId, bool isEntryPoint) => _trace.SetEntryPoint(callId, isEntryPoint);
    public void Push(ProfiledMethodCall call) => _trace.Push(call);
    public ProfiledMethodCall Peek() => _trace.Peek();
    public void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue = null) => _trace.Pop(functionId, isTail, timestamp, returnValue);
}
