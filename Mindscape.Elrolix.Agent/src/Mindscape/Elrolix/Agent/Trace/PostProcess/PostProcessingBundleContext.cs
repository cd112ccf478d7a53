/*
 * Holds the per-bundle state used while one DetailsBundle is post-processed. This covers lists of
 * thread entry and exit points, exception delivery points and exception sites, async state keyed
 * by ulong, a shared state mediator, and an optional debug dump of the raw bundle bytes and log
 * lines. The constructor collects exception sites from the primary trace and then from every
 * thread trace. Between BeginTransformerCaching and EndTransformerCaching it keeps one
 * TransformerContext and one MethodPairCache per trace, keyed by reference identity; the first
 * trace given to BeginTransformerContext is held in dedicated fields. EndTransformerCaching must
 * run so the caches return the pooled arrays they rent.
 */
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Transformers;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class PostProcessingBundleContext
{
    private readonly byte[] _source;
    private readonly string _key;
    private readonly string _debugFolder;
    private readonly ILogger _logger;
    private readonly List<string> _logMessages;
    private bool _transformerCaching;
    private ITraceDetails _cachedTrace;
    private MethodPairCache _methodPairCache;
    private Dictionary<ITraceDetails, MethodPairCache> _additionalMethodPairCaches;
    private TransformerContext _transformerContext;
    private Dictionary<ITraceDetails, TransformerContext> _additionalTransformerContexts;

    public PostProcessingBundleContext() { }

    /// <summary>
    /// The key, the serialized bundle and the log list are created only when writeSourceFiles is
    /// true; otherwise Log adds nothing and Dump returns at once.
    /// </summary>
    public PostProcessingBundleContext(string debugFolder, DetailsBundle bundle, ILogger logger, bool writeSourceFiles)
    {
        if (writeSourceFiles)
        {
            // Colons become dashes because the key is used in the dump file names, so "a:b" gives
            // "a-b.log".
            _key = bundle.Key.Replace(":", "-");
            _source = bundle.ToBytes();
            _logMessages = new List<string>();
        }
        _debugFolder = debugFolder;
        _logger = logger;

        Bundle = bundle;
        ThreadExitPoints = new List<ProfiledThreadCall>();
        ThreadEntryPoints = new List<ThreadEntryPoint>();
        ExceptionDeliveryPoints = new List<ExceptionDeliveryPoint>();
        ExceptionSites = new List<ExceptionSite>();
        AsyncState = new Dictionary<ulong, AsyncStateCapture>();
        // The primary trace's sites are added first, then each thread trace's in list order, and
        // ExceptionSites keeps that order.
        AddExceptionSites(bundle.PrimaryTrace);
        if (bundle.ThreadTraces != null && bundle.ThreadTraces.Count > 0)
        {
            foreach(var thread in bundle.ThreadTraces)
            {
                AddExceptionSites(thread);
            }
        }
    }

    public DetailsBundle Bundle { get; }
    
    public List<ThreadEntryPoint> ThreadEntryPoints { get; }

    public List<ProfiledThreadCall> ThreadExitPoints { get; }

    public List<ExceptionDeliveryPoint> ExceptionDeliveryPoints { get; } 

    public List<ExceptionSite> ExceptionSites { get; }
    
    public Dictionary<ulong, AsyncStateCapture> AsyncState { get; }

    public IPostProcessingStateMediator StateMediator { get; set; }

    internal void BeginTransformerCaching()
    {
        // Ends any earlier session first so its contexts are disposed and its rented arrays go
        // back to their pools before a new session starts.
        EndTransformerCaching();
        _transformerCaching = true;
    }

    internal void EndTransformerCaching()
    {
        _transformerContext?.Dispose();
        if (_additionalTransformerContexts != null)
        {
            foreach (var cacheEntry in _additionalTransformerContexts.Values)
            {
                cacheEntry.Dispose();
            }
        }
        _methodPairCache?.Dispose();
        if (_additionalMethodPairCaches != null)
        {
            foreach (var cacheEntry in _additionalMethodPairCaches.Values)
            {
                cacheEntry.Dispose();
            }
        }
        // Every field is reset so the next session starts with no primary trace; a cache left here
        // would point at arrays already returned to the pools.
        _transformerCaching = false;
        _cachedTrace = null;
        _methodPairCache = null;
        _additionalMethodPairCaches = null;
        _transformerContext = null;
        _additionalTransformerContexts = null;
    }

    internal bool IsTransformerCaching => _transformerCaching;

    /// <summary>
    /// Returns false when caching is off, so callers know no cache exists. The first trace seen
    /// becomes the primary trace with its own cache. Any other trace gets its cache once in the
    /// reference-keyed dictionary, so a repeated call for the same trace keeps the existing cache
    /// and ignores the new capacities.
    /// </summary>
    internal bool BeginTransformerContext(ITraceDetails trace, int denseCapacity, int methodPairCapacity)
    {
        if (!_transformerCaching)
        {
            return false;
        }
        if (_cachedTrace == null)
        {
            _cachedTrace = trace;
            _methodPairCache = new MethodPairCache(denseCapacity, methodPairCapacity);
        }
        else if (trace != _cachedTrace)
        {
            // ReferenceEqualityComparer keys the dictionary by object identity, so two distinct
            // trace objects get separate caches even if they compare equal.
            _additionalMethodPairCaches ??= new Dictionary<ITraceDetails, MethodPairCache>(ReferenceEqualityComparer.Instance);
            if (!_additionalMethodPairCaches.ContainsKey(trace))
            {
                _additionalMethodPairCaches.Add(trace, new MethodPairCache(denseCapacity, methodPairCapacity));
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null when caching is off or when BeginTransformerContext set up no cache for this
    /// trace.
    /// </summary>
    internal MethodPair GetOrCreateMethodPair(ITraceDetails trace, ProfiledMethodCall call, ProfiledMethodInfo methodInfo, int denseCapacity)
    {
        var cache = GetMethodPairCache(trace);
        return cache?.GetOrCreate(call, methodInfo, denseCapacity);
    }

    internal MethodPair GetCachedMethodPair(ITraceDetails trace, int id)
    {
        return GetMethodPairCache(trace)?.GetById(id);
    }

    /// <summary>
    /// With no cache for the trace and fallbackCapacity 128, the result is 128. With a cache, the
    /// result is the length of its rented dense array, which can exceed the capacity that was asked
    /// for.
    /// </summary>
    internal int GetCachedDenseCapacity(ITraceDetails trace, int fallbackCapacity)
    {
        return GetMethodPairCache(trace)?.DenseCapacity ?? fallbackCapacity;
    }

    /// <summary>
    /// Returns null when caching is off. A context for the primary trace or for an additional trace
    /// is built on first request and returned as is; a context that already exists is refreshed
    /// before it is returned.
    /// </summary>
    internal TransformerContext GetTransformerContext(ITraceDetails trace)
    {
        if (!_transformerCaching)
        {
            return null;
        }

        // No primary trace has been registered through BeginTransformerContext, so the new context
        // goes into the primary slot.
        if (_cachedTrace == null)
        {
            _transformerContext = new TransformerContext(trace, this);
            return _transformerContext;
        }

        TransformerContext context;
        if (trace == _cachedTrace)
        {
            if (_transformerContext == null)
            {
                _transformerContext = new TransformerContext(trace, this);
                return _transformerContext;
            }

            context = _transformerContext;
        }
        else
        {
            _additionalTransformerContexts ??= new Dictionary<ITraceDetails, TransformerContext>(ReferenceEqualityComparer.Instance);
            if (!_additionalTransformerContexts.TryGetValue(trace, out context))
            {
                context = new TransformerContext(trace, this);
                _additionalTransformerContexts.Add(trace, context);
                return context;
            }
        }
        context.Refresh();

        return context;
    }

    private MethodPairCache GetMethodPairCache(ITraceDetails trace)
    {
        if (!_transformerCaching)
        {
            return null;
        }

        if (trace == _cachedTrace)
        {
            return _methodPairCache;
        }

        return _additionalMethodPairCaches != null && _additionalMethodPairCaches.TryGetValue(trace, out var cache)
            ? cache
            : null;
    }

    public void Log(string message)
    {
        // Adds nothing unless the context was built with writeSourceFiles. The stamp uses local
        // time, with a dot between minutes and seconds.
        _logMessages?.Add($"[{System.DateTime.Now:yyyy/MM/dd HH:mm.ss}]: {message}");
    }
        
    /// <summary>
    /// Writes the serialized bundle to a .source file in the debug folder, creating the folder if
    /// needed, and writes the log lines to a .log file when any were added. Only IOException is
    /// caught and logged; any other exception reaches the caller.
    /// </summary>
    public void Dump()
    {
        if (string.IsNullOrEmpty(_debugFolder) || _source == null)
        {
            return;
        }

        try
        {
            if (!Directory.Exists(_debugFolder))
            {
                Directory.CreateDirectory(_debugFolder);
            }

            // Invalid file name characters are dropped from the display name by splitting on them
            // and joining with nothing. For example, key "a-b" and display name "Get/Items" give
            // "a-b-GetItems.source".
            var filePath = Path.Combine(_debugFolder, $"{_key}-{string.Join(string.Empty, Bundle.PrimaryTrace.DisplayName.Split(Path.GetInvalidFileNameChars()))}.source");
            var logPath = Path.Combine(_debugFolder, _key + ".log");
            File.WriteAllBytes(filePath, _source);
            if (_logMessages?.Count > 0)
            {
                File.WriteAllLines(logPath, _logMessages);
            }
        }
        catch (IOException e)
        {
            _logger.LogException(e);
        }
    }

    /// <summary>
    /// A private pool serving arrays of up to 65536 elements and keeping at most four per size
    /// bucket. Arrays go back uncleared, so the MethodPair objects in them are reused by later
    /// caches.
    /// </summary>
    private static readonly ArrayPool<MethodPair> ReusableMethodPairs = ArrayPool<MethodPair>.Create(65536, 4);

    /// <summary>
    /// Maps a call Id to its MethodPair. Dense Ids go in a pooled array indexed by Id and all
    /// others go in a dictionary. Pairs come from a leased array while it has room, so later
    /// sessions reuse those objects instead of allocating new ones.
    /// </summary>
    private sealed class MethodPairCache : System.IDisposable
    {
        private MethodPair[] _densePairs;
        private int _denseCapacity;
        private Dictionary<int, MethodPair> _sparsePairs;
        private MethodPair[] _leasedPairs;
        private int _leasedPairCount;

        /// <summary>
        /// A methodPairCapacity of zero or less leaves no leased array, so every pair is a new
        /// allocation. A denseCapacity of zero or less starts the cache in sparse mode with a
        /// dictionary.
        /// </summary>
        internal MethodPairCache(int denseCapacity, int methodPairCapacity)
        {
            if (methodPairCapacity > 0)
            {
                _leasedPairs = ReusableMethodPairs.Rent(methodPairCapacity);
            }

            if (denseCapacity > 0)
            {
                _densePairs = ArrayPool<MethodPair>.Shared.Rent(denseCapacity);
                _denseCapacity = _densePairs.Length;
                // Arrays from the shared pool may still hold references left by other users, so
                // the table is cleared to make empty slots read as null.
                System.Array.Clear(_densePairs, 0, _denseCapacity);
            }
            else
            {
                _sparsePairs = new Dictionary<int, MethodPair>();
            }
        }

        internal int DenseCapacity => _denseCapacity;

        /// <summary>
        /// An Id uses the dense table if it fits the current table or is below the denseCapacity
        /// passed now; otherwise, including any negative Id, it uses the dictionary. For example, a
        /// sparse-mode cache asked for Id 5 with denseCapacity 10 rents a dense array of at least 6
        /// slots. A stored pair is reused only if it wraps this same call object, and MethodInfo is
        /// overwritten on every call.
        /// </summary>
        internal MethodPair GetOrCreate(ProfiledMethodCall call, ProfiledMethodInfo methodInfo, int denseCapacity)
        {
            MethodPair pair;
            if ((call.Id >= 0 && _densePairs != null && call.Id < _denseCapacity) || 
                (call.Id >= 0 && call.Id < denseCapacity))
            {
                EnsureDenseCapacity(call.Id + 1);
                pair = _densePairs[call.Id];
                if (pair == null || !ReferenceEquals(pair.Call, call))
                {
                    pair = RentMethodPair(call);
                    _densePairs[call.Id] = pair;
                }
            }
            else
            {
                _sparsePairs ??= new Dictionary<int, MethodPair>();
                if (!_sparsePairs.TryGetValue(call.Id, out pair) || !ReferenceEquals(pair.Call, call))
                {
                    pair = RentMethodPair(call);
                    _sparsePairs[call.Id] = pair;
                }
            }

            pair.MethodInfo = methodInfo;
            return pair;
        }

        /// <summary>
        /// Ids of zero or less return null. An Id below the dense table length is read only from
        /// the table, even if the dictionary also holds that Id.
        /// </summary>
        internal MethodPair GetById(int id)
        {
            if (id <= 0)
            {
                return null;
            }

            if (_densePairs != null && id < _denseCapacity)
            {
                return _densePairs[id];
            }

            return _sparsePairs != null && _sparsePairs.TryGetValue(id, out var pair)
                ? pair
                : null;
        }

        /// <summary>
        /// Grows the table by renting a larger cleared array, copying the existing slots and
        /// returning the old array cleared. A table that is already large enough is left alone.
        /// </summary>
        private void EnsureDenseCapacity(int requiredCapacity)
        {
            if (_denseCapacity >= requiredCapacity)
            {
                return;
            }

            var newPairs = ArrayPool<MethodPair>.Shared.Rent(requiredCapacity);
            System.Array.Clear(newPairs, 0, newPairs.Length);
            if (_densePairs != null)
            {
                System.Array.Copy(_densePairs, newPairs, _denseCapacity);
                ArrayPool<MethodPair>.Shared.Return(_densePairs, clearArray: true);
            }

            _densePairs = newPairs;
            _denseCapacity = newPairs.Length;
        }

        /// <summary>
        /// Leased pairs have Call and MethodInfo cleared so the reused objects keep no references
        /// to this bundle. The leased array then goes back to the private pool uncleared so those
        /// objects survive for reuse. The dense table is returned cleared, and the dictionary is
        /// left as is.
        /// </summary>
        public void Dispose()
        {
            for (var i = 0; i < _leasedPairCount; i++)
            {
                var pair = _leasedPairs[i];
                pair.Call = null;
                pair.MethodInfo = null;
            }

            if (_leasedPairs != null)
            {
                ReusableMethodPairs.Return(_leasedPairs);
                _leasedPairs = null;
                _leasedPairCount = 0;
            }

            if (_densePairs != null)
            {
                ArrayPool<MethodPair>.Shared.Return(_densePairs, clearArray: true);
                _densePairs = null;
                _denseCapacity = 0;
            }
        }

        /// <summary>
        /// Takes the next leased slot and creates a MethodPair there if the slot is empty. Once
        /// every slot is used, pairs are plain allocations that are not kept for reuse.
        /// </summary>
        private MethodPair RentMethodPair(ProfiledMethodCall call)
        {
            MethodPair pair;
            if (_leasedPairs != null && _leasedPairCount < _leasedPairs.Length)
            {
                ref var slot = ref _leasedPairs[_leasedPairCount];
                pair = slot ?? (slot = new MethodPair());
                _leasedPairCount++;
            }
            else
            {
                pair = new MethodPair();
            }

            pair.Call = call;
            return pair;
        }
    }
       
    /// <summary>
    /// Only ProfiledExceptionCall entries become exception sites, each tagged with the trace it
    /// came from.
    /// </summary>
    private void AddExceptionSites(ITraceDetails trace)
    {
        foreach (var call in trace.Calls)
        {
            var exceptionSite = call as ProfiledExceptionCall;
            if (exceptionSite != null)
            {
                ExceptionSites.Add(new ExceptionSite { Call = exceptionSite, Trace = trace });
            }
        }
    }
}
