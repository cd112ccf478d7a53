/*
 * Builds lookup structures over the profiled method calls of one trace, pairing each call with its
 * method info and keeping the pairs in a pooled array ordered by timestamp, then by call id. When
 * the bundle context enables transformer caching and BeginTransformerContext returns true, pairs
 * come from that context, and a bit set or hash set records which call ids belong to this trace.
 * Otherwise pairs are indexed by id in a pooled dense array or a dictionary. Lookups by instance
 * id, class name and parent id are computed on first request and memoized, and a per-function-id
 * routing mask cache saves repeated dispatcher work. Construction populates everything, Refresh
 * repopulates a cached context in place, and Dispose returns the rented arrays to the shared pool.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers;

public class TransformerContext : ITransformerContext, IDisposable
{
    /// <summary>
    /// Traces with at least this many calls use the cached-collection setup when caching is on;
    /// otherwise InitializeCollections first counts the method calls.
    /// </summary>
    private const int SinglePassCallThreshold = 512;

    /// <summary>
    /// Id index used without the processing cache when call ids are too sparse for the dense array.
    /// </summary>
    private Dictionary<long, MethodPair>? _methodCallsById;
    /// <summary>
    /// Dense id-to-pair table rented from the pool and indexed directly by call id. Only the first
    /// _methodCallsByIdArrayLength slots are meaningful, because rented arrays can be longer. That
    /// length is also passed to the processing context as a size hint when this array is not
    /// allocated.
    /// </summary>
    private MethodPair?[]? _methodCallsByIdArray;
    private int _methodCallsByIdArrayLength;
    /// <summary>
    /// Memoized lookup results. A stored null means the scan found nothing, so misses are not
    /// rescanned.
    /// </summary>
    private Dictionary<ulong, List<MethodPair>?>? _methodCallsByInstanceId;
    private Dictionary<string, List<MethodPair>?>? _methodsCallsByClassName;
    private Dictionary<int, List<MethodPair>?>? _methodCallsByParentId;
    /// <summary>
    /// Counts parent-id lookups that had to scan; the fourth one builds the full parent index.
    /// </summary>
    private int _methodCallParentLookupCount;
    /// <summary>
    /// True once _methodCallsByParentId holds every parent id, so a missing key means no children.
    /// </summary>
    private bool _allMethodCallsIndexedByParent;
    private Dictionary<int, List<ProfiledCall>?>? _allCallsByParentId;
    /// <summary>
    /// Pooled buffer of method pairs. Only the first _allCount entries are valid, and they are kept
    /// in timestamp-then-id order.
    /// </summary>
    private MethodPair[] _all;
    private int _allCount;
    private int _methodCallCapacity;
    /// <summary>
    /// Set from BeginTransformerContext. When true, pairs live in the processing context and this
    /// object only tracks which ids belong to the trace.
    /// </summary>
    private bool _usesProcessingCache;
    /// <summary>
    /// Bit set of call ids seen in this trace, one bit per id; ids beyond it fall back to
    /// _activeSparseMethodCallIds.
    /// </summary>
    private ulong[]? _activeMethodCallIds;
    private int _activeMethodCallIdWordCount;
    private HashSet<int>? _activeSparseMethodCallIds;
    private readonly MethodPairListView _allView;
    private List<MethodPair>? _allList;
    private ITraceDetails _trace;
    /// <summary>
    /// Range of function ids among method calls, used to size the routing mask cache. It starts at
    /// the opposite extremes so the first call sets both ends.
    /// </summary>
    private int _minimumFunctionId;
    private int _maximumFunctionId;
    /// <summary>
    /// Candidate masks per function id, valid only where the matching _routingMaskStates byte is 1.
    /// A _routingMaskLength of zero means the cache is not prepared.
    /// </summary>
    private ulong[]? _routingMasksByFunctionId;
    private byte[]? _routingMaskStates;
    private int _routingMaskLength;

    public TransformerContext(ITraceDetails trace, PostProcessingBundleContext? bundleContext)
    {
        _trace = trace;
        ProcessingContext = bundleContext;
        _allView = new MethodPairListView(this);
        // This count includes every call in the trace, not just method calls.
        if ((ProcessingContext?.IsTransformerCaching ?? false) && _trace.Calls.Count >= SinglePassCallThreshold)
        {
            InitializeCachedCollections();
        }
        else
        {
            InitializeCollections();
        }

        // BeginTransformerContext receives the sizes computed above. A false or null result keeps
        // this object on its own id index.
        _usesProcessingCache = ProcessingContext?.BeginTransformerContext(
            _trace, _methodCallsByIdArrayLength, _methodCallCapacity) == true;
        // If population throws on a duplicate id or missing method info, Dispose returns the
        // pooled arrays before the exception propagates.
        try
        {
            PopulateMethodPairs(trace);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public TransformerContext(ITraceDetails trace, PostProcessingBundleContext? bundleContext, bool a)
        : this(trace, bundleContext)
    {
    }

    public ITraceDetails Trace => _trace;

    /// <summary>
    /// Copies the live pairs into a list once and returns that same instance until Refresh clears
    /// it. Callers therefore share one list, and it does not follow later refreshes.
    /// </summary>
    public List<MethodPair> GetAll()
    {
        if (_allList is not null) { return _allList; }
        _allList = new List<MethodPair>(_allCount);
        for (var i = 0; i < _allCount; i++)
        {
            _allList.Add(_all[i]);
        }

        return _allList;
    }

    /// <summary>
    /// Returns a view over the pooled array without copying.
    /// </summary>
    public IReadOnlyList<MethodPair> GetAllReadOnly() => _allView;

    /// <summary>
    /// Rebuilds the pairs from the trace's current calls while keeping the pooled buffers. Every
    /// memoized lookup is dropped and the id bit set is cleared in place. The routing mask length
    /// is zeroed so the next PrepareCandidateMaskCache recomputes masks over the reused arrays.
    /// </summary>
    internal void Refresh()
    {
        if (!_usesProcessingCache)
        {
            throw new InvalidOperationException("Only a cached transformer context can be refreshed.");
        }

        var oldCount = _allCount;
        _allCount = 0;
        _minimumFunctionId = int.MaxValue;
        _maximumFunctionId = int.MinValue;
        _methodCallsByInstanceId = null;
        _methodsCallsByClassName = null;
        _methodCallsByParentId = null;
        _methodCallParentLookupCount = 0;
        _allMethodCallsIndexedByParent = false;
        _allCallsByParentId = null;
        _allList = null;
        _routingMaskLength = 0;
        if (_activeMethodCallIds is not null)
        {
            Array.Clear(_activeMethodCallIds, 0, _activeMethodCallIdWordCount);
        }
        _activeSparseMethodCallIds?.Clear();
        // The total call count bounds how many method calls PopulateMethodPairs can write.
        EnsureAllCapacity(_trace.Calls.Count);
        PopulateMethodPairs(_trace);
        // Slots past the new count still hold pairs from the previous population; clearing them
        // keeps stale references out of the pooled array.
        if (oldCount > _allCount)
        {
            Array.Clear(_all, _allCount, oldCount - _allCount);
        }
    }

    /// <summary>
    /// Walks the trace's calls once, appending one pair per profiled method call and checking order
    /// as it goes. The final sort runs only when calls arrive out of timestamp-then-id order. For
    /// example, timestamps 5, 7, 6 mark the run unsorted and sort the first three slots.
    /// </summary>
    private void PopulateMethodPairs(ITraceDetails trace)
    {
        MethodPair? previousPair = null;
        var isSorted = true;
        foreach (var call in _trace.Calls)
        {
            if (call is not ProfiledMethodCall methodCall) { continue; }
            // In cached mode the active id set doubles as the duplicate check:
            // AddActiveMethodCallId returns false when the id was already recorded.
            if (_usesProcessingCache && !AddActiveMethodCallId(methodCall.Id))
            {
                throw DuplicateId(methodCall.Id, methodCall.FunctionId);
            }

            // Cached mode gathers the function id range here because InitializeCachedCollections
            // leaves it unset; the uncached path computed it while counting.
            if (_usesProcessingCache)
            {
                _minimumFunctionId = Math.Min(_minimumFunctionId, methodCall.FunctionId);
                _maximumFunctionId = Math.Max(_maximumFunctionId, methodCall.FunctionId);
            }

            // A cached pair is reused only if its call compares equal to this call and its
            // function id matches. Otherwise method info is looked up again and the pair is
            // rebuilt, through the context when there is one.
            var methodPair = _usesProcessingCache ? ProcessingContext!.GetCachedMethodPair(_trace, methodCall.Id) : null;
            if (methodPair?.Call != methodCall || methodPair.MethodInfo?.FunctionId != methodCall.FunctionId)
            {
                var methodInfo = _trace.FindMethodInfo(methodCall.FunctionId);
                if (methodInfo is null)
                {
                    throw new TraceMissingInfoException($"Missing method info for trace {trace.Key}, cid:{methodCall.Id}, fid: {methodCall.FunctionId}");
                }
                methodPair = ProcessingContext?.GetOrCreateMethodPair(_trace, methodCall, methodInfo, _methodCallsByIdArrayLength) ??
                             new MethodPair { Call = methodCall, MethodInfo = methodInfo };
            }

            // _all was sized from the call count up front, so this index stays within the buffer.
            _all[_allCount++] = methodPair;
            if (previousPair is not null &&
                MethodPairTimestampComparer.Instance.Compare(previousPair, methodPair) > 0)
            {
                isSorted = false;
            }
            previousPair = methodPair;
            // Without the cache the pair is indexed by id here, and a repeated id throws.
            if (!_usesProcessingCache)
            {
                AddMethodCallById(methodCall.Id, methodPair);
            }
        }

        if (!isSorted)
        {
            Array.Sort(_all, 0, _allCount, MethodPairTimestampComparer.Instance);
        }
    }

    /// <summary>
    /// Mask caching needs at least one pair, no leading fallback groups in the dispatcher, and a
    /// function id range small enough for a dense table: at most 1024 or eight times the method
    /// count, whichever is larger. With 500 methods the limit is 4000, so a maximum function id of
    /// 4000 passes and 4001 does not.
    /// </summary>
    internal bool CanCacheCandidateMasks(TransformerGroupDispatcher dispatcher)
        => _allCount > 0 && dispatcher.LeadingFallbackCount == 0 && _minimumFunctionId >= 0 &&
           _maximumFunctionId <= Math.Max(1024, _trace.Methods.Count * 8);

    /// <summary>
    /// Until this runs the mask length stays zero, and GetCachedCandidateMask always asks the
    /// dispatcher directly.
    /// </summary>
    internal void PrepareCandidateMaskCache()
    {
        EnsureRoutingMaskCache();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ulong GetCachedCandidateMask(
        TransformerGroupDispatcher dispatcher,
        MethodPair method,
        bool applyCallRequirements)
    {
        var functionId = method.MethodInfo.FunctionId;
        // The unsigned compare also sends negative function ids down the uncached path.
        if ((uint)functionId >= (uint)_routingMaskLength)
        {
            return dispatcher.GetCandidateMask(method);
        }

        // A state byte of zero means the base mask has not been computed since the cache was
        // prepared or invalidated. It is computed once, then reused for every later call with the
        // same function id.
        if (_routingMaskStates![functionId] == 0)
        {
            _routingMasksByFunctionId![functionId] = dispatcher.GetBaseCandidateMask(method);
            _routingMaskStates[functionId] = 1;
        }

        var mask = _routingMasksByFunctionId![functionId];
        // Only the base mask is cached; call-specific requirements are applied on each request
        // when asked for.
        return applyCallRequirements ? dispatcher.ApplyCallRequirements(mask, method) : mask;
    }

    /// <summary>
    /// Forces the base mask for one function id to be recomputed on its next request; ids outside
    /// the prepared range are ignored.
    /// </summary>
    internal void InvalidateCandidateMask(int functionId)
    {
        if (_routingMaskStates is null || functionId < 0 || functionId >= _routingMaskLength) { return; }
        _routingMaskStates[functionId] = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public MethodPair? GetById(long id)
    {
        // Ids of zero or below are never found.
        if (id <= 0) { return null; }

        if (_usesProcessingCache)
        {
            // In cached mode an id not recorded for this trace returns null without consulting the
            // context. Ids above int.MaxValue cannot have been recorded.
            if (id > int.MaxValue || !ContainsActiveMethodCallId((int)id)) { return null; }
            return ProcessingContext!.GetCachedMethodPair(_trace, (int)id);
        }

        if (_methodCallsByIdArray is not null)
        {
            // Ids past the dense table were never stored.
            if (id >= _methodCallsByIdArrayLength) { return null; }
            return _methodCallsByIdArray[id];
        }

        return _methodCallsById!.TryGetValue(id, out var methodPair) ? methodPair : null;
    }

    /// <summary>
    /// Scans the pairs for one instance id on the first request and memoizes the result, including
    /// null for no match, so each id costs at most one scan. The list follows timestamp order and
    /// is the same instance on every call, so changes one caller makes are seen by later callers.
    /// Instance id zero returns null without being cached.
    /// </summary>
    public List<MethodPair>? GetByInstanceId(ulong instanceId)
    {
        if (instanceId == 0) { return null; }
        List<MethodPair>? methodCallsByInstanceId = null;
        if (_methodCallsByInstanceId is not null && _methodCallsByInstanceId.TryGetValue(instanceId, out methodCallsByInstanceId)) { return methodCallsByInstanceId; }

        for (var i = 0; i < _allCount; i++)
        {
            var methodCall = _all[i];
            if (methodCall.Call.InstanceId == instanceId)
            {
                methodCallsByInstanceId ??= new List<MethodPair>(1);
                methodCallsByInstanceId.Add(methodCall);
            }
        }

        (_methodCallsByInstanceId ??= new Dictionary<ulong, List<MethodPair>?>()).Add(instanceId, methodCallsByInstanceId);
        return methodCallsByInstanceId;
    }

    /// <summary>
    /// Same memoized scan keyed by class name, compared with ordinal string equality. A null
    /// className makes the dictionary throw.
    /// </summary>
    public List<MethodPair>? GetByClassName(string className)
    {
        List<MethodPair>? methodsByClassName = null;
        if (_methodsCallsByClassName is not null && _methodsCallsByClassName.TryGetValue(className, out methodsByClassName)) { return methodsByClassName; }

        for (var i = 0; i < _allCount; i++)
        {
            var methodCall = _all[i];
            if (methodCall.MethodInfo.ClassName == className)
            {
                methodsByClassName ??= new List<MethodPair>(1);
                methodsByClassName.Add(methodCall);
            }
        }

        (_methodsCallsByClassName ??= new Dictionary<string, List<MethodPair>?>()).Add(className, methodsByClassName);
        return methodsByClassName;
    }

    /// <summary>
    /// The first three parent ids that miss the memo are each answered by a linear scan. The fourth
    /// miss builds a full parent index in one pass, after which every lookup is a dictionary hit
    /// or, when absent, null. For example, querying parents 1, 2 and 3 scans three times, and
    /// querying 4 indexes every pair.
    /// </summary>
    public List<MethodPair>? GetByParentId(int parentId)
    {
        List<MethodPair>? methodsByParentId = null;
        if (_methodCallsByParentId is not null && _methodCallsByParentId.TryGetValue(parentId, out methodsByParentId)) { return methodsByParentId; }

        if (_allMethodCallsIndexedByParent)
        {
            return null;
        }

        // Building the full index replaces the dictionary, so lists returned by earlier scans are
        // no longer the memoized instances.
        if (++_methodCallParentLookupCount >= 4)
        {
            EnsureMethodCallsByParentId();
            _methodCallsByParentId!.TryGetValue(parentId, out methodsByParentId);
            return methodsByParentId;
        }

        for (var i = 0; i < _allCount; i++)
        {
            var methodCall = _all[i];
            // The call must be a ProfiledCall for this cast to succeed.
            if (((ProfiledCall)methodCall.Call).ParentId == parentId)
            {
                methodsByParentId ??= new List<MethodPair>(1);
                methodsByParentId.Add(methodCall);
            }
        }

        (_methodCallsByParentId ??= new Dictionary<int, List<MethodPair>?>()).Add(parentId, methodsByParentId);
        return methodsByParentId;
    }

    /// <summary>
    /// Unlike GetByParentId, this covers every call kind in the trace, not just method calls. It
    /// returns the children ordered by timestamp then id, memoized per parent id with null for
    /// none.
    /// </summary>
    public List<ProfiledCall>? GetAllByParentId(int parentId)
    {
        List<ProfiledCall>? callsByParentId = null;
        if (_allCallsByParentId is not null && _allCallsByParentId.TryGetValue(parentId, out callsByParentId)) { return callsByParentId; }

        ProfiledCall? previousCall = null;
        var isSorted = true;
        foreach (var call in _trace.Calls)
        {
            if (call.ParentId != parentId) { continue; }
            callsByParentId ??= new List<ProfiledCall>();
            if (previousCall is not null && CompareCalls(previousCall, call) > 0) { isSorted = false; }
            callsByParentId.Add(call);
            previousCall = call;
        }

        // Sorting goes through a rented array because StableSortCalls works on arrays. The sorted
        // order is copied back into the list, and the rented array is cleared on return so it
        // keeps no call references.
        if (!isSorted)
        {
            var calls = System.Buffers.ArrayPool<ProfiledCall>.Shared.Rent(callsByParentId!.Count);
            try
            {
                callsByParentId.CopyTo(calls, 0);
                StableSortCalls(calls, callsByParentId.Count);
                for (var i = 0; i < callsByParentId.Count; i++) { callsByParentId[i] = calls[i]; }
            }
            finally
            {
                System.Buffers.ArrayPool<ProfiledCall>.Shared.Return(calls, clearArray: true);
            }
        }

        (_allCallsByParentId ??= new Dictionary<int, List<ProfiledCall>?>()).Add(parentId, callsByParentId);
        return callsByParentId;
    }

    /// <summary>
    /// Writes matching calls in trace order, without sorting or memoization, and returns how many
    /// were written. When more matches exist than the destination holds, it throws after the
    /// earlier slots are already filled.
    /// </summary>
    public int CopyAllByParentId(int parentId, ProfiledCall[] destination)
    {
        var count = 0;
        foreach (var call in _trace.Calls)
        {
            if (call.ParentId != parentId) { continue; }
            if (count == destination.Length) { throw new ArgumentException("The destination is too small for the matching calls.", nameof(destination)); }
            destination[count++] = call;
        }
        return count;
    }

    /// <summary>
    /// Groups every pair by parent id into fresh lists in one pass; does nothing once the full
    /// index exists.
    /// </summary>
    private void EnsureMethodCallsByParentId()
    {
        if (_allMethodCallsIndexedByParent)
        {
            return;
        }

        var methodCallsByParentId = new Dictionary<int, List<MethodPair>?>();
        for (var i = 0; i < _allCount; i++)
        {
            var methodCall = _all[i];
            if (!methodCallsByParentId.TryGetValue(((ProfiledCall)methodCall.Call).ParentId, out var methodsByParentId))
            {
                methodsByParentId = new List<MethodPair>(1);
                methodCallsByParentId.Add(((ProfiledCall)methodCall.Call).ParentId, methodsByParentId);
            }

            methodsByParentId!.Add(methodCall);
        }
        _methodCallsByParentId = methodCallsByParentId;
        _allMethodCallsIndexedByParent = true;
    }

    /// <summary>
    /// A first pass counts method calls and records the call id range and function id range; id
    /// storage is then picked from how dense the ids are. Uncached, a dense pooled array is used
    /// when the largest id is at most 1024 or twice the count, whichever is larger, and a
    /// dictionary otherwise. For 300 calls with ids 1 to 300, 300 is within 1024, so the array gets
    /// 301 slots. With caching, the dense length is only recorded as a hint. A bit set is used when
    /// ids stay within 1024 or eight times the count, and a hash set otherwise.
    /// </summary>
    [MemberNotNull(nameof(_all))]
    private void InitializeCollections()
    {
        var methodCallCount = 0;
        var minimumId = int.MaxValue;
        var maximumId = int.MinValue;
        _minimumFunctionId = int.MaxValue;
        _maximumFunctionId = int.MinValue;
        foreach (var call in _trace.Calls)
        {
            if (call is not ProfiledMethodCall methodCall) { continue; }
            methodCallCount++;
            minimumId = Math.Min(minimumId, methodCall.Id);
            maximumId = Math.Max(maximumId, methodCall.Id);
            _minimumFunctionId = Math.Min(_minimumFunctionId, methodCall.FunctionId);
            _maximumFunctionId = Math.Max(_maximumFunctionId, methodCall.FunctionId);
        }

        if ((ProcessingContext?.IsTransformerCaching ?? false) && methodCallCount > 0)
        {
            if (minimumId >= 0 && maximumId <= Math.Max(1024, methodCallCount * 2))
            {
                _methodCallsByIdArrayLength = maximumId + 1;
            }

            if (minimumId >= 0 && maximumId <= Math.Max(1024, methodCallCount * 8))
            {
                // One 64-bit word per 64 ids from 0 to maximumId: a maximum of 130 needs 130 / 64
                // + 1 = 3 words.
                _activeMethodCallIdWordCount = (maximumId / 64) + 1;
                _activeMethodCallIds = System.Buffers.ArrayPool<ulong>.Shared.Rent(_activeMethodCallIdWordCount);
                // Rented arrays may be longer and hold old data, so only the used prefix is
                // cleared.
                Array.Clear(_activeMethodCallIds, 0, _activeMethodCallIdWordCount);
            }
            else
            {
                _activeSparseMethodCallIds = new HashSet<int>(methodCallCount);
            }
        }
        else if (methodCallCount > 0 && minimumId >= 0 && maximumId <= Math.Max(1024, methodCallCount * 2))
        {
            _methodCallsByIdArrayLength = maximumId + 1;
            _methodCallsByIdArray = System.Buffers.ArrayPool<MethodPair?>.Shared.Rent(_methodCallsByIdArrayLength);
            Array.Clear(_methodCallsByIdArray, 0, _methodCallsByIdArrayLength);
        }
        else
        {
            _methodCallsById = new Dictionary<long, MethodPair>(methodCallCount);
        }

        // The shared empty array is not rented, and Dispose and EnsureAllCapacity skip returning
        // it.
        _all = methodCallCount == 0 ? Array.Empty<MethodPair>() : System.Buffers.ArrayPool<MethodPair>.Shared.Rent(methodCallCount);
        if (methodCallCount > 0) { Array.Clear(_all, 0, methodCallCount); }
        _methodCallCapacity = methodCallCount;
    }

    /// <summary>
    /// Sizes from the total call count, including non-method calls, and takes the dense id capacity
    /// from the processing context instead of scanning ids. The bit set covers that capacity
    /// rounded up to whole words, so a capacity of 1000 uses 16 words; ids beyond it go to the
    /// sparse set when added. The function id range stays at its extremes until PopulateMethodPairs
    /// fills it.
    /// </summary>
    [MemberNotNull(nameof(_all))]
    private void InitializeCachedCollections()
    {
        var methodCallCount = _trace.Calls.Count;
        _minimumFunctionId = int.MaxValue;
        _maximumFunctionId = int.MinValue;
        if (methodCallCount == 0)
        {
            _all = Array.Empty<MethodPair>();
            return;
        }

        _methodCallsByIdArrayLength =
            ProcessingContext!.GetCachedDenseCapacity(_trace, methodCallCount + 1);
        _activeMethodCallIdWordCount = (_methodCallsByIdArrayLength + 63) / 64;
        _activeMethodCallIds = System.Buffers.ArrayPool<ulong>.Shared.Rent(_activeMethodCallIdWordCount);
        Array.Clear(_activeMethodCallIds, 0, _activeMethodCallIdWordCount);
        _all = System.Buffers.ArrayPool<MethodPair>.Shared.Rent(methodCallCount);
        Array.Clear(_all, 0, methodCallCount);
        _methodCallCapacity = methodCallCount;
    }

    /// <summary>
    /// Grows the pair buffer without copying, because its caller refills it from the start. The old
    /// buffer goes back to the pool unless it is the shared empty array.
    /// </summary>
    private void EnsureAllCapacity(int requiredCapacity)
    {
        if (_all.Length >= requiredCapacity)
        {
            return;
        }

        var replacement = System.Buffers.ArrayPool<MethodPair>.Shared.Rent(requiredCapacity);
        Array.Clear(replacement, 0, replacement.Length);
        if (_all.Length != 0)
        {
            System.Buffers.ArrayPool<MethodPair>.Shared.Return(_all, clearArray: true);
        }

        _all = replacement;
        _methodCallCapacity = requiredCapacity;
    }

    /// <summary>
    /// Prepares tables indexed by function id 0 through the maximum, reusing the rented arrays when
    /// they are long enough. Only the state bytes are cleared, since a mask value is read only when
    /// its state is 1. It returns early once prepared, and Refresh zeroes the length to force a new
    /// pass. With no method calls the maximum stays at int.MinValue, a case CanCacheCandidateMasks
    /// rejects.
    /// </summary>
    private void EnsureRoutingMaskCache()
    {
        if (_routingMaskLength > 0) { return; }

        var length = _maximumFunctionId + 1;
        if (_routingMasksByFunctionId is null || _routingMasksByFunctionId.Length < length)
        {
            if (_routingMasksByFunctionId is not null)
            {
                System.Buffers.ArrayPool<ulong>.Shared.Return(_routingMasksByFunctionId);
                System.Buffers.ArrayPool<byte>.Shared.Return(_routingMaskStates!, clearArray: true);
            }
            _routingMasksByFunctionId = System.Buffers.ArrayPool<ulong>.Shared.Rent(length);
            _routingMaskStates = System.Buffers.ArrayPool<byte>.Shared.Rent(length);
        }

        _routingMaskLength = length;
        Array.Clear(_routingMaskStates!, 0, _routingMaskLength);
    }

    /// <summary>
    /// In array mode the id is in range, because the array length is the largest id plus one and
    /// the smallest id is non-negative. An occupied slot or an existing key means the id was seen
    /// before.
    /// </summary>
    private void AddMethodCallById(int id, MethodPair pair)
    {
        if (_methodCallsByIdArray is not null)
        {
            if (_methodCallsByIdArray[id] is not null) { throw DuplicateId(id, pair); }
            _methodCallsByIdArray[id] = pair;
        }
        else
        {
            if (!_methodCallsById!.TryAdd(id, pair)) { throw DuplicateId(id, pair); }
        }
    }

    /// <summary>
    /// Test-and-set on the bit set: id 130 maps to word 2 (130 &gt;&gt; 6) and bit 2 (130 &amp;
    /// 63), and the result says whether that bit was clear. Negative ids, or ids past the bit set,
    /// go to a hash set created on first need, whose Add likewise reports a first sighting.
    /// </summary>
    private bool AddActiveMethodCallId(int id)
    {
        if (_activeMethodCallIds is not null && id >= 0)
        {
            var wordIndex = id >> 6;
            if (wordIndex < _activeMethodCallIdWordCount)
            {
                var bit = 1UL << (id & 63);
                var added = (_activeMethodCallIds[wordIndex] & bit) == 0;
                _activeMethodCallIds[wordIndex] |= bit;
                return added;
            }
        }

        return (_activeSparseMethodCallIds ??= new HashSet<int>()).Add(id);
    }

    /// <summary>
    /// Mirrors AddActiveMethodCallId's split between bit set and sparse set, so each id is checked
    /// where it was recorded.
    /// </summary>
    private bool ContainsActiveMethodCallId(int id)
    {
        if (_activeMethodCallIds is not null && id >= 0)
        {
            var wordIndex = id >> 6;
            if (wordIndex < _activeMethodCallIdWordCount)
            {
                return (_activeMethodCallIds[wordIndex] & (1UL << (id & 63))) != 0;
            }
        }

        return _activeSparseMethodCallIds?.Contains(id) == true;
    }

    private static InvalidOperationException DuplicateId(int id, MethodPair pair)
    {
        return DuplicateId(id, pair.MethodInfo.FunctionId);
    }

    private static InvalidOperationException DuplicateId(int id, int functionId)
    {
        return new InvalidOperationException($"Duplicate id found when constructing methodCallsById dictionary: {id}:{functionId}");
    }

    /// <summary>
    /// Bottom-up merge sort by timestamp then id that returns at once when the input is already
    /// ordered. Runs of width 1, 2, 4 and so on are merged back and forth between the caller's
    /// array and a rented scratch array. Once a run covers more than half the count, the next width
    /// jumps to the count, ending the loop without overflowing width * 2. For five calls the passes
    /// use widths 1, 2 and 4.
    /// </summary>
    internal static void StableSortCalls(ProfiledCall[] calls, int callCount)
    {
        if (callCount < 2) { return; }
        var sorted = true;
        for (var index = 1; index < callCount; index++)
        {
            if (CompareCalls(calls[index - 1], calls[index]) > 0)
            {
                sorted = false;
                break;
            }
        }

        if (sorted) { return; }

        var scratch = System.Buffers.ArrayPool<ProfiledCall>.Shared.Rent(callCount);
        try
        {
            var source = calls;
            var destination = scratch;
            for (var width = 1; width < callCount; width = width > callCount / 2 ? callCount : width * 2)
            {
                for (var start = 0; start < callCount; start += width * 2)
                {
                    var middle = Math.Min(start + width, callCount);
                    var end = Math.Min(start + (width * 2), callCount);
                    MergeCalls(source, destination, start, middle, end);
                }

                (source, destination) = (destination, source);
            }

            // After an odd number of passes the result sits in scratch and is copied back; five
            // calls take three passes and end there.
            if (!ReferenceEquals(source, calls))
            {
                Array.Copy(source, calls, callCount);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<ProfiledCall>.Shared.Return(scratch, clearArray: true);
        }
    }

    /// <summary>
    /// Merges the ordered runs [start, middle) and [middle, end) of source into the same range of
    /// destination. Taking the left element on ties keeps equal elements in input order, and a tail
    /// run where middle equals end is copied through unchanged.
    /// </summary>
    private static void MergeCalls(ProfiledCall[] source, ProfiledCall[] destination, int start, int middle, int end)
    {
        var left = start;
        var right = middle;
        for (var index = start; index < end; index++)
        {
            if (right >= end || (left < middle && CompareCalls(source[left], source[right]) <= 0))
            {
                destination[index] = source[left++];
            }
            else
            {
                destination[index] = source[right++];
            }
        }
    }

    /// <summary>
    /// Orders by timestamp and breaks ties by call id, the same order MethodPairTimestampComparer
    /// gives method pairs.
    /// </summary>
    private static int CompareCalls(ProfiledCall left, ProfiledCall right)
    {
        var timestampComparison = left.Timestamp.CompareTo(right.Timestamp);
        return timestampComparison == 0 ? left.Id.CompareTo(right.Id) : timestampComparison;
    }

    /// <summary>
    /// Arguments are dereferenced without null checks; only the filled prefix of _all is sorted
    /// with it.
    /// </summary>
    private sealed class MethodPairTimestampComparer : IComparer<MethodPair>
    {
        internal static readonly MethodPairTimestampComparer Instance = new();

        public int Compare(MethodPair? left, MethodPair? right)
        {
            var timestampComparison = left!.Call.Timestamp.CompareTo(right!.Call.Timestamp);
            return timestampComparison == 0 ? left.Call.Id.CompareTo(right.Call.Id) : timestampComparison;
        }
    }

    /// <summary>
    /// Reads the owner's buffer and count on every access rather than taking a snapshot, so it
    /// reflects Refresh and reports zero items after Dispose.
    /// </summary>
    private sealed class MethodPairListView(TransformerContext owner) : IReadOnlyList<MethodPair>
    {
        public int Count => owner._allCount;

        public MethodPair this[int index]
        {
            get
            {
                if ((uint)index >= (uint)owner._allCount) { throw new ArgumentOutOfRangeException(nameof(index)); }
                return owner._all[index];
            }
        }

        public IEnumerator<MethodPair> GetEnumerator()
        {
            for (var index = 0; index < owner._allCount; index++)
            {
                yield return owner._all[index];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Returns every rented array to the shared pool and nulls or empties each field, so a second
    /// call has nothing left to return. The masks go back uncleared, while the other arrays are
    /// cleared. The length check keeps the shared empty array out of the pool.
    /// </summary>
    public void Dispose()
    {
        _allList = null;
        if (_routingMasksByFunctionId is not null)
        {
            System.Buffers.ArrayPool<ulong>.Shared.Return(_routingMasksByFunctionId);
            System.Buffers.ArrayPool<byte>.Shared.Return(_routingMaskStates!, clearArray: true);
            _routingMasksByFunctionId = null;
            _routingMaskStates = null;
            _routingMaskLength = 0;
        }
        if (_activeMethodCallIds is not null)
        {
            System.Buffers.ArrayPool<ulong>.Shared.Return(_activeMethodCallIds, clearArray: true);
            _activeMethodCallIds = null;
            _activeMethodCallIdWordCount = 0;
        }
        if (_methodCallsByIdArray is not null)
        {
            System.Buffers.ArrayPool<MethodPair?>.Shared.Return(_methodCallsByIdArray, clearArray: true);
            _methodCallsByIdArray = null;
            _methodCallsByIdArrayLength = 0;
        }
        if (_all.Length == 0) { return; }
        System.Buffers.ArrayPool<MethodPair>.Shared.Return(_all, clearArray: true);
        _all = Array.Empty<MethodPair>();
        _allCount = 0;
    }

    /// <summary>
    /// Null when no bundle context was supplied; caching is then off, and pairs are always built
    /// locally.
    /// </summary>
    public PostProcessingBundleContext? ProcessingContext { get; }

    /// <summary>
    /// Lazily walks up the parent chain through GetById, parent first. It stops at the first parent
    /// id that does not resolve, such as zero or an id absent from this trace.
    /// </summary>
    public IEnumerable<MethodPair> GetAncestors(MethodPair call)
    {
        for (var currentCall = GetById(call.Call.ParentId); currentCall is not null; currentCall = GetById(currentCall.Call.ParentId))
        {
            yield return currentCall;
        }
    }
}
