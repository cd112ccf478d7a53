using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The trace of one thread and its call tree.
/// <para>
/// Calls get ids 1, 2, 3... in the order they are added or inserted; ParentId 0 marks a root. While
/// the trace is built, Push opens a call under the innermost open call and Pop closes it again.
/// Removing a call only marks it (and with includeChildren its descendants) as removed: lookups no
/// longer return it, and the next clean or compaction drops it from Calls and moves the children it
/// kept to its nearest remaining ancestor.
/// </para>
/// <para>
/// The id, parent and function indexes are built on first use and kept up to date. Calls, Methods
/// and the other lists may also be changed directly by callers: a changed count makes the matching
/// index rebuild on its next use, a call moved to another parent drops the parent index, and
/// RebuildMetadataIndexes or WipeCaches cover changes that keep the count.
/// </para>
/// </summary>
public class TraceDetails : ITraceDetails
{
    private readonly List<ProfiledMethodCall> _callStack = new();

    private Dictionary<int, ProfiledCall> _callsById;
    private Dictionary<int, List<ProfiledCall>> _callsByParentId;
    private int _indexedCallCount;
    private int _lastCallId;
    private bool _deferCallIndexUpdates;
    private ProfiledMethodCall _entryPoint;

    private Dictionary<int, ProfiledMethodInfo> _methodsByFunctionId;
    private readonly HashSet<ProfiledMethodInfo> _assignedMethods = new(ReferenceEqualityComparer.Instance);
    private int _indexedMethodCount;
    private int _lastFunctionId;

    private readonly MetadataIds<ProfiledQueryInfo> _queryIds = new(q => q.QueryId, (q, id) => q.QueryId = id);
    private readonly MetadataIds<ProfiledExternalCallInfo> _externalCallIds = new(c => c.CallId, (c, id) => c.CallId = id);
    private readonly MetadataIds<ProfiledExceptionDetails> _exceptionIds = new(e => e.ExceptionId, (e, id) => e.ExceptionId = id);

    public TraceDetails(int processId, int threadId, int sequenceNo, string apiKey)
    {
        ProcessId = processId;
        ThreadId = threadId;
        SequenceNo = sequenceNo;
        ApiKey = apiKey;
    }

    public int ProcessId { get; }
    public int ThreadId { get; set; }
    public int SequenceNo { get; }
    public string ApiKey { get; }

    /// <summary>
    /// The thread whose work started this one, set by thread correlation.
    /// </summary>
    public int OwnerThreadId { get; set; }

    public string Key => $"{ProcessId}:{ThreadId}:{SequenceNo}:{Timestamp.Ticks}";

    /// <summary>
    /// The entry point's method name, "Class::Method" or the method name alone.
    /// </summary>
    public virtual string DisplayName
    {
        get
        {
            var entryPoint = EntryPoint;
            var method = entryPoint == null ? null : FindMethodInfo(entryPoint.FunctionId);
            if (method == null)
            {
                return string.Empty;
            }

            return string.IsNullOrEmpty(method.ClassName) ? method.MethodName ?? string.Empty : method.FullName;
        }
    }

    public virtual string WildcardedDisplayName => DisplayName;

    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public TraceFrequency Frequency { get; set; }
    public long Duration { get; set; }
    public LanguageType LanguageType { get; set; }
    public RuntimeDetails RuntimeDetails { get; set; }
    public TerminationReason TerminationReason { get; set; }
    public ThreadingStyle ThreadingStyle { get; set; }

    public TraceThreadType ThreadType =>
        ThreadingStyle == ThreadingStyle.Synchronous ? TraceThreadType.Synchronous : TraceThreadType.Asynchronous;

    public ulong OperationId { get; set; }
    public bool OperationIdConflict { get; set; }
    public bool Discard { get; set; }
    public bool Finalized { get; set; }
    public bool InTransaction { get; set; }
    public bool IsBackgroundOperation { get; set; }
    public bool IsPrimaryThread { get; set; }
    public string ContextId { get; set; }
    public string UserId { get; set; }
    public string Version { get; set; }
    public TagCollection Tags { get; set; }

    public List<ProfiledCall> Calls { get; } = new();
    public List<ProfiledMethodInfo> Methods { get; } = new();
    public List<ProfiledQueryInfo> Queries { get; } = new();
    public List<ProfiledExternalCallInfo> ExternalCalls { get; } = new();
    public List<ProfiledExceptionDetails> Exceptions { get; } = new();

    /// <summary>
    /// The call set by SetEntryPoint, else the first root method call.
    /// </summary>
    public ProfiledMethodCall EntryPoint
    {
        get
        {
            EnsureCallIndex();
            return _entryPoint;
        }
    }

    public void Add(ProfiledCall call)
    {
        EnsureCallIndex();
        Calls.Add(call);
        Track(call);

        if (_callsByParentId != null)
        {
            if (_deferCallIndexUpdates)
            {
                _callsByParentId = null;
            }
            else
            {
                ChildrenOf(call.ParentId).Add(call);
            }
        }
    }

    public void InsertBefore(ProfiledCall newCall, ProfiledCall existingCall) => Insert(newCall, existingCall, 0);

    public void InsertAfter(ProfiledCall newCall, ProfiledCall existingCall) => Insert(newCall, existingCall, 1);

    private void Insert(ProfiledCall newCall, ProfiledCall existingCall, int offset)
    {
        EnsureCallIndex();
        var index = Calls.IndexOf(existingCall);
        if (index < 0)
        {
            Add(newCall);
            return;
        }

        Calls.Insert(index + offset, newCall);
        Track(newCall);
        _callsByParentId = null;
    }

    private void Track(ProfiledCall call)
    {
        call.Id = ++_lastCallId;
        call.Owner = this;
        _callsById[call.Id] = call;
        _indexedCallCount++;

        if (_entryPoint == null && call.ParentId == 0 && call is ProfiledMethodCall methodCall)
        {
            _entryPoint = methodCall;
        }
    }

    public void Remove(ProfiledCall call, bool includeChildren = false)
    {
        if (call == null)
        {
            return;
        }

        call.Removed = true;
        if (!includeChildren)
        {
            return;
        }

        EnsureChildrenIndex();
        var pending = new Stack<ProfiledCall>();
        pending.Push(call);
        var visited = new HashSet<ProfiledCall>(ReferenceEqualityComparer.Instance) { call };
        while (pending.Count > 0)
        {
            if (!_callsByParentId.TryGetValue(pending.Pop().Id, out var children))
            {
                continue;
            }

            foreach (var child in children)
            {
                if (visited.Add(child))
                {
                    child.Removed = true;
                    pending.Push(child);
                }
            }
        }
    }

    public void CleanRemovedCalls() => PurgeRemovedCalls();

    /// <summary>
    /// Drops the removed calls once processing is done; same as CleanRemovedCalls.
    /// </summary>
    public void CompactRemovedCalls() => PurgeRemovedCalls();

    /// <summary>
    /// Drops the calls removed while index updates are deferred.
    /// </summary>
    public void CompactDeferredCallUpdates() => PurgeRemovedCalls();

    private void PurgeRemovedCalls()
    {
        EnsureCallIndex();
        if (!Calls.Exists(c => c.Removed))
        {
            return;
        }

        foreach (var call in Calls)
        {
            if (call.Removed || call.ParentId <= 0 || !_callsById.TryGetValue(call.ParentId, out var parent) || !parent.Removed)
            {
                continue;
            }

            // Climb past removed ancestors; the step limit ends the climb on cyclic parent links.
            var steps = Calls.Count;
            while (parent != null && parent.Removed && steps-- > 0)
            {
                parent = parent.ParentId > 0 && _callsById.TryGetValue(parent.ParentId, out var next) ? next : null;
            }

            call.ParentId = parent == null || parent.Removed ? 0 : parent.Id;
        }

        foreach (var call in Calls)
        {
            if (call.Removed && ReferenceEquals(call.Owner, this))
            {
                call.Owner = null;
            }
        }

        Calls.RemoveAll(c => c.Removed);
        _callStack.RemoveAll(c => c.Removed);
        RebuildCallIndexes();
    }

    /// <summary>
    /// Drops the call indexes while they still hold removed calls; they are rebuilt on next use.
    /// </summary>
    public void ReleaseRemovedCallIndexes()
    {
        if (_callsById != null && _callsById.Values.Any(c => c.Removed))
        {
            _callsById = null;
            _callsByParentId = null;
        }
    }

    public void BeginDeferredCallIndexUpdates()
    {
        _deferCallIndexUpdates = true;
    }

    public void EndDeferredCallIndexUpdates()
    {
        _deferCallIndexUpdates = false;
        RebuildCallIndexes();
        EnsureChildrenIndex();
    }

    public void EnsureCapacity(int calls, int methods)
    {
        EnsureCallIndex();
        Calls.EnsureCapacity(calls);
        _callsById.EnsureCapacity(calls);
        Methods.EnsureCapacity(methods);
    }

    public ProfiledCall GetCallById(int id)
    {
        EnsureCallIndex();
        return _callsById.TryGetValue(id, out var call) && !call.Removed ? call : null;
    }

    /// <summary>
    /// The calls under the parent that are not removed, in the order of Calls.
    /// </summary>
    public List<ProfiledCall> GetChildrenByParentId(int parentId)
    {
        EnsureChildrenIndex();
        var result = new List<ProfiledCall>();
        if (_callsByParentId.TryGetValue(parentId, out var children))
        {
            foreach (var child in children)
            {
                if (!child.Removed)
                {
                    result.Add(child);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// True when an exception object with this id was already recorded on the trace.
    /// </summary>
    public bool HasCallWithInstanceId(ulong instanceId)
        => Calls.Exists(c => c is ProfiledExceptionCall exception && exception.InstanceId == instanceId && !c.Removed);

    public void SetEntryPoint(int callId, bool isEntryPoint)
    {
        var call = GetCallById(callId) as ProfiledMethodCall;
        if (isEntryPoint)
        {
            if (call != null)
            {
                _entryPoint = call;
            }
        }
        else if (call != null && ReferenceEquals(_entryPoint, call))
        {
            _entryPoint = null;
        }
    }

    public void Push(ProfiledMethodCall call)
    {
        if (_callStack.Count > 0)
        {
            call.ParentId = _callStack[^1].Id;
        }

        _callStack.Add(call);
    }

    public ProfiledMethodCall Peek() => _callStack.Count > 0 ? _callStack[^1] : null;

    /// <summary>
    /// Closes the innermost open call of the function, and the calls opened inside it that had no
    /// end of their own, at timestamp. An end for a function that is not open is ignored. Closing
    /// the outermost call finalizes the trace unless it ends with a tail call, whose callee then
    /// runs at the root.
    /// </summary>
    public void Pop(int functionId, bool isTail, long timestamp, VariableInfo returnValue = null)
    {
        var index = _callStack.FindLastIndex(c => c.FunctionId == functionId);
        if (index < 0)
        {
            return;
        }

        for (var i = _callStack.Count - 1; i > index; i--)
        {
            _callStack[i].Duration = timestamp - _callStack[i].Timestamp;
        }

        var call = _callStack[index];
        call.Duration = timestamp - call.Timestamp;
        call.IsTail = isTail;
        if (returnValue != null)
        {
            call.ReturnValue = returnValue;
        }

        _callStack.RemoveRange(index, _callStack.Count - index);
        if (_callStack.Count == 0 && !isTail)
        {
            Finalized = true;
        }
    }

    /// <summary>
    /// The open calls, innermost first.
    /// </summary>
    public List<ProfiledMethodCall> CopyCallStack()
    {
        var copy = new List<ProfiledMethodCall>(_callStack);
        copy.Reverse();
        return copy;
    }

    public ProfiledMethodInfo FindMethodInfo(int functionId)
    {
        EnsureMethodIndex();
        return _methodsByFunctionId.TryGetValue(functionId, out var method) ? method : null;
    }

    /// <summary>
    /// A method already held under its FunctionId is not added again. A method without a
    /// FunctionId gets the next free one; if a profiled method later brings that id, the
    /// assigned method and its calls move to a new id.
    /// </summary>
    public void Add(ProfiledMethodInfo info)
    {
        if (info == null)
        {
            return;
        }

        EnsureMethodIndex();
        if (info.FunctionId == 0)
        {
            info.SetFunctionId(++_lastFunctionId);
            _assignedMethods.Add(info);
        }
        else if (_methodsByFunctionId.TryGetValue(info.FunctionId, out var existing))
        {
            if (ReferenceEquals(existing, info) || !_assignedMethods.Contains(existing))
            {
                return;
            }

            _lastFunctionId = Math.Max(_lastFunctionId, info.FunctionId);
            MoveAssignedMethod(existing, ++_lastFunctionId);
        }

        _lastFunctionId = Math.Max(_lastFunctionId, info.FunctionId);
        Methods.Add(info);
        _methodsByFunctionId[info.FunctionId] = info;
        _indexedMethodCount++;
    }

    private void MoveAssignedMethod(ProfiledMethodInfo method, int functionId)
    {
        var oldFunctionId = method.FunctionId;
        method.SetFunctionId(functionId);
        _methodsByFunctionId[functionId] = method;
        foreach (var call in Calls)
        {
            if (call is ProfiledMethodCall methodCall && methodCall.FunctionId == oldFunctionId)
            {
                methodCall.FunctionId = functionId;
            }
        }
    }

    public void Add(ProfiledQueryInfo info) => _queryIds.Add(Queries, info);

    public void Add(ProfiledExternalCallInfo info) => _externalCallIds.Add(ExternalCalls, info);

    public void Add(ProfiledExceptionDetails info) => _exceptionIds.Add(Exceptions, info);

    /// <summary>
    /// Rebuilds the lookups over Methods, Queries, ExternalCalls and Exceptions after they were
    /// changed in place.
    /// </summary>
    public void RebuildMetadataIndexes()
    {
        RebuildMethodIndex();
        _queryIds.Rebuild(Queries);
        _externalCallIds.Rebuild(ExternalCalls);
        _exceptionIds.Rebuild(Exceptions);
    }

    /// <summary>
    /// Drops every cached index; each is rebuilt from the lists on its next use.
    /// </summary>
    public void WipeCaches()
    {
        _callsById = null;
        _callsByParentId = null;
        _methodsByFunctionId = null;
        _queryIds.Wipe();
        _externalCallIds.Wipe();
        _exceptionIds.Wipe();
    }

    internal void OnCallReparented(ProfiledCall call, int oldParentId)
    {
        if (_callsByParentId == null)
        {
            return;
        }

        // The last call moves to the end of its new parent's children, which keeps list order
        // without a rebuild. Any other move rebuilds the parent index on its next use.
        if (!_deferCallIndexUpdates && Calls.Count > 0 && ReferenceEquals(Calls[^1], call) &&
            _callsByParentId.TryGetValue(oldParentId, out var oldSiblings) &&
            oldSiblings.Count > 0 && ReferenceEquals(oldSiblings[^1], call))
        {
            oldSiblings.RemoveAt(oldSiblings.Count - 1);
            ChildrenOf(call.ParentId).Add(call);
            return;
        }

        _callsByParentId = null;
    }

    private void EnsureCallIndex()
    {
        if (_callsById == null || _indexedCallCount != Calls.Count)
        {
            RebuildCallIndexes();
        }
    }

    private void RebuildCallIndexes()
    {
        _callsById = new Dictionary<int, ProfiledCall>(Calls.Count);
        _callsByParentId = null;
        ProfiledMethodCall firstRoot = null;
        foreach (var call in Calls)
        {
            _callsById[call.Id] = call;
            call.Owner = this;
            _lastCallId = Math.Max(_lastCallId, call.Id);
            if (firstRoot == null && call.ParentId == 0 && !call.Removed && call is ProfiledMethodCall methodCall)
            {
                firstRoot = methodCall;
            }
        }

        _indexedCallCount = Calls.Count;
        if (_entryPoint == null || _entryPoint.Removed ||
            !_callsById.TryGetValue(_entryPoint.Id, out var held) || !ReferenceEquals(held, _entryPoint))
        {
            _entryPoint = firstRoot;
        }
    }

    private void EnsureChildrenIndex()
    {
        EnsureCallIndex();
        if (_callsByParentId != null)
        {
            return;
        }

        _callsByParentId = new Dictionary<int, List<ProfiledCall>>();
        foreach (var call in Calls)
        {
            ChildrenOf(call.ParentId).Add(call);
        }
    }

    private List<ProfiledCall> ChildrenOf(int parentId)
    {
        if (!_callsByParentId.TryGetValue(parentId, out var children))
        {
            children = new List<ProfiledCall>();
            _callsByParentId[parentId] = children;
        }

        return children;
    }

    private void EnsureMethodIndex()
    {
        if (_methodsByFunctionId == null || _indexedMethodCount != Methods.Count)
        {
            RebuildMethodIndex();
        }
    }

    private void RebuildMethodIndex()
    {
        _methodsByFunctionId = new Dictionary<int, ProfiledMethodInfo>(Methods.Count);
        foreach (var method in Methods)
        {
            _methodsByFunctionId.TryAdd(method.FunctionId, method);
            _lastFunctionId = Math.Max(_lastFunctionId, method.FunctionId);
        }

        _indexedMethodCount = Methods.Count;
    }

    /// <summary>
    /// Ids of one kind of metadata record: a record without an id gets the next free one, and a
    /// record whose id is already held is not added again.
    /// </summary>
    private sealed class MetadataIds<T>
    {
        private readonly Func<T, int> _getId;
        private readonly Action<T, int> _setId;
        private HashSet<int> _ids;
        private int _indexedCount;
        private int _lastId;

        public MetadataIds(Func<T, int> getId, Action<T, int> setId)
        {
            _getId = getId;
            _setId = setId;
        }

        public void Add(List<T> list, T item)
        {
            if (item == null)
            {
                return;
            }

            if (_ids == null || _indexedCount != list.Count)
            {
                Rebuild(list);
            }

            var id = _getId(item);
            if (id == 0)
            {
                id = ++_lastId;
                _setId(item, id);
            }
            else if (_ids.Contains(id))
            {
                return;
            }

            _lastId = Math.Max(_lastId, id);
            _ids.Add(id);
            list.Add(item);
            _indexedCount++;
        }

        public void Rebuild(List<T> list)
        {
            _ids = new HashSet<int>();
            foreach (var item in list)
            {
                var id = _getId(item);
                _ids.Add(id);
                _lastId = Math.Max(_lastId, id);
            }

            _indexedCount = list.Count;
        }

        public void Wipe() => _ids = null;
    }
}
