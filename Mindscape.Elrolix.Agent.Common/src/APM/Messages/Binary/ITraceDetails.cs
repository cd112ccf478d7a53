using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The trace of one thread: its call tree, the metadata the calls refer to (methods, queries,
/// external calls, exceptions) and the trace's own details. Equality is by reference.
/// </summary>
public interface ITraceDetails
{
    int ProcessId { get; }
    int ThreadId { get; set; }
    int SequenceNo { get; }
    string ApiKey { get; }

    /// <summary>
    /// Unique per trace, "processId:threadId:sequenceNo".
    /// </summary>
    string Key { get; }
    string DisplayName { get; }
    string WildcardedDisplayName { get; }

    /// <summary>
    /// Wall-clock time the trace started.
    /// </summary>
    DateTime Timestamp { get; }

    /// <summary>
    /// Profiler ticks per second.
    /// </summary>
    TraceFrequency Frequency { get; set; }
    long Duration { get; set; }
    LanguageType LanguageType { get; set; }
    RuntimeDetails RuntimeDetails { get; set; }
    TerminationReason TerminationReason { get; set; }
    TraceThreadType ThreadType { get; }
    ThreadingStyle ThreadingStyle { get; set; }

    /// <summary>
    /// 0 when the trace has no operation.
    /// </summary>
    ulong OperationId { get; set; }
    bool OperationIdConflict { get; set; }
    bool Discard { get; set; }
    bool Finalized { get; set; }
    bool InTransaction { get; set; }
    bool IsBackgroundOperation { get; set; }
    bool IsPrimaryThread { get; set; }
    string ContextId { get; set; }
    string UserId { get; set; }
    string Version { get; set; }
    TagCollection Tags { get; set; }

    List<ProfiledCall> Calls { get; }
    List<ProfiledMethodInfo> Methods { get; }
    List<ProfiledQueryInfo> Queries { get; }
    List<ProfiledExternalCallInfo> ExternalCalls { get; }
    List<ProfiledExceptionDetails> Exceptions { get; }

    /// <summary>
    /// The root method call, or null before there is one.
    /// </summary>
    ProfiledMethodCall EntryPoint { get; }

    /// <summary>
    /// Appends the call and assigns its Id.
    /// </summary>
    void Add(ProfiledCall call);

    /// <summary>
    /// Appends the method info under its own FunctionId.
    /// </summary>
    void Add(ProfiledMethodInfo info);

    /// <summary>
    /// Appends the query and assigns its QueryId.
    /// </summary>
    void Add(ProfiledQueryInfo info);

    /// <summary>
    /// Appends the external call and assigns its CallId.
    /// </summary>
    void Add(ProfiledExternalCallInfo info);

    /// <summary>
    /// Appends the exception details and assigns their ExceptionId.
    /// </summary>
    void Add(ProfiledExceptionDetails info);

    /// <summary>
    /// Marks the call removed (and its descendants with includeChildren); removed calls are
    /// dropped from Calls by CleanRemovedCalls.
    /// </summary>
    void Remove(ProfiledCall call, bool includeChildren = false);

    void CleanRemovedCalls();

    /// <summary>
    /// Places newCall before existingCall, under the same parent.
    /// </summary>
    void InsertBefore(ProfiledCall newCall, ProfiledCall existingCall);

    ProfiledMethodInfo FindMethodInfo(int functionId);
    ProfiledCall GetCallById(int id);
    List<ProfiledCall> GetChildrenByParentId(int parentId);
    bool HasCallWithInstanceId(ulong instanceId);
    void SetEntryPoint(int callId, bool isEntryPoint);

    /// <summary>
    /// Opens a method call that was added.
    /// </summary>
    void Push(ProfiledMethodCall call);

    /// <summary>
    /// The innermost open call, or null.
    /// </summary>
    ProfiledMethodCall Peek();

    /// <summary>
    /// Closes the innermost open call of the function at timestamp.
    /// </summary>
    void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue = null);
}
