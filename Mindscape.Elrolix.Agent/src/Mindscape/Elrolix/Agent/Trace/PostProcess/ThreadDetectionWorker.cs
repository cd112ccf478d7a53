/*
 * Runs the thread-correlation stage of trace post-processing and provides the routing that picks
 * which transformers see each method call. For each details bundle, the worker takes its
 * transformer groups and filters from the bundle's transformer provider and passes the context on
 * unchanged. ThreadEntryPoint records where a trace enters a thread, with a correlator string
 * built once from two ids. TransformerGroupDispatcher turns one transformer group into lookup
 * tables and bitmasks that map a call's class and method names to candidate transformer indices.
 * Callers walk those indices from lowest to highest, and a dispatcher is cached per group list and
 * rebuilt when the list's contents change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Transformers;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess
{
    public class ThreadDetectionWorker : BundleProcessingWorker<PostProcessingBundleContext>
    {
        protected override string ProcessorLogName => "Thread detection";

        public ThreadDetectionWorker(
            IProcessingQueue<DetailsBundle> inputQueue,
            IProcessingQueue<PostProcessingBundleContext> outputQueue,
            ILogger logger,
            IAgentConfiguration agentConfiguration,
            IAgentSettingsStore agentSettingsStore) : 
                base(inputQueue, outputQueue, logger, agentConfiguration, agentSettingsStore)
        {

        }

        protected override IEnumerable<List<ITraceTransformer>> GetTransformerGroups(DetailsBundle bundle)
        {
            // The provider is looked up from the bundle, and each inner list is one transformer
            // group.
            return GetTransformerProvider(bundle).ThreadCorrelationTransformers;
        }

        protected override IEnumerable<IBundleFilter> GetFilters(DetailsBundle bundle)
        {
            return GetTransformerProvider(bundle).ThreadCorrelationFilters;
        }

        /// <summary>
        /// Input and output share one context type, so the same instance is handed on.
        /// </summary>
        protected override PostProcessingBundleContext ConvertToOutputType(PostProcessingBundleContext context)
        {
            return context;
        }
    }

    public class ThreadEntryPoint
    {
        public TraceDetails Trace { get; set; }
        public DetailsBundle OwningBundle {get;set;}
        public ProfiledMethodCall MethodCall { get; set; }
        public ulong ExecutionContextId { get; set; }
        public ulong CallbackId { get; set; }

        /// <summary>
        /// Filled on first read of ThreadCorrelator; later changes to ExecutionContextId or
        /// CallbackId are not reflected in it.
        /// </summary>
        string _threadCorrelator;
        public string ThreadCorrelator
        {
            get
            {
                // For example, ExecutionContextId 12 and CallbackId 7 give "12:7".
                return _threadCorrelator ?? (_threadCorrelator = ExecutionContextId + ":" + CallbackId);
            }
        }

    }

    public sealed class TraceMissingInfoException : Exception
    {
        public TraceMissingInfoException(string message) : base(message)
        { }
    }

    /// <summary>
    /// Bit i of every mask here stands for the transformer at index i of the group.
    /// </summary>
    internal sealed class TransformerGroupDispatcher
    {
        /// <summary>
        /// Keyed by the list instance itself, so an entry lasts only while that list object is
        /// reachable.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<List<ITraceTransformer>, CacheEntry> Cache = new();

        private sealed class CacheEntry
        {
            private readonly object _lock = new();
            private TransformerGroupDispatcher? _dispatcher;

            internal TransformerGroupDispatcher Get(List<ITraceTransformer> group)
            {
                // Lock-free fast path: the volatile read sees the most recently published
                // dispatcher, and Matches confirms the list still holds the same transformers,
                // since the list may have been changed after caching.
                var current = System.Threading.Volatile.Read(ref _dispatcher);
                if (current is not null && current.Matches(group))
                {
                    return current;
                }

                // Re-checked under the lock so that callers racing on a stale entry build one
                // replacement between them.
                lock (_lock)
                {
                    if (_dispatcher is null || !_dispatcher.Matches(group))
                    {
                        System.Threading.Volatile.Write(ref _dispatcher, new TransformerGroupDispatcher(group));
                    }

                    return _dispatcher;
                }
            }
        }

        /// <summary>
        /// Each value is an OR of transformer bits registered for that key.
        /// </summary>
        private readonly Dictionary<CallRouteKey, ulong> _exactRoutes = new();
        private readonly Dictionary<string, ulong> _classRoutes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ulong> _methodRoutes = new(StringComparer.Ordinal);
        /// <summary>
        /// Prefix routes are bucketed by their first character and suffix routes by their last, so
        /// a lookup scans only the routes sharing that character.
        /// </summary>
        private readonly Dictionary<char, List<ClassPrefixRoute>> _classPrefixRoutes = new();
        private readonly Dictionary<char, List<MethodSuffixRoute>> _methodSuffixRoutes = new();
        private readonly ITraceTransformer[] _transformers;
        /// <summary>
        /// Same indices as _transformers, but routed entries are unwrapped to their Inner
        /// transformer for execution.
        /// </summary>
        private readonly ITraceTransformer[] _executionTransformers;
        private readonly ulong _fallbackMask;
        /// <summary>
        /// One bit per name length taken mod 64, which lets a lookup skip the dictionary when no
        /// route has that length; a false hit just falls through to the dictionary.
        /// </summary>
        private readonly ulong _exactLengthBloom;
        private readonly ulong _classLengthBloom;
        private readonly ulong _methodLengthBloom;
        private readonly ulong _requiresArgumentsMask;
        private readonly ulong _requiresInstanceIdMask;
        private readonly ulong _mayChangeRoutingKeysMask;

        private TransformerGroupDispatcher(List<ITraceTransformer> group)
        {
            _transformers = group.ToArray();
            // A ulong can index at most 64 transformers, so a larger group treats every
            // transformer as a fallback and is not selective.
            if (_transformers.Length > 64)
            {
                _executionTransformers = _transformers;
                _fallbackMask = ulong.MaxValue;
                IsSelective = false;
                LeadingFallbackCount = _transformers.Length;
                return;
            }

            _executionTransformers = new ITraceTransformer[_transformers.Length];

            ulong fallbackMask = 0;
            ulong exactLengthBloom = 0;
            ulong classLengthBloom = 0;
            ulong methodLengthBloom = 0;
            ulong requiresArgumentsMask = 0;
            ulong requiresInstanceIdMask = 0;
            ulong mayChangeRoutingKeysMask = 0;

            for (int index = 0; index < _transformers.Length; index++)
            {
                ulong transformerBit = 1UL << index;
                // An unrouted transformer is a candidate for every call, and because its effect is
                // unknown it is counted as able to change routing keys.
                if (_transformers[index] is not RoutedTraceTransformer routed)
                {
                    _executionTransformers[index] = _transformers[index];
                    fallbackMask |= transformerBit;
                    mayChangeRoutingKeysMask |= transformerBit;
                    continue;
                }

                _executionTransformers[index] = routed.Inner;
                if (routed.MayChangeRoutingKeys)
                {
                    mayChangeRoutingKeysMask |= transformerBit;
                }

                if (routed.RequiresArguments)
                {
                    requiresArgumentsMask |= transformerBit;
                }

                if (routed.RequiresInstanceId)
                {
                    requiresInstanceIdMask |= transformerBit;
                }

                // A route is classified in this order: class prefix, method suffix, exact
                // class-and-method pair, class only, and otherwise method only.
                foreach (var route in routed.Routes)
                {
                    if (route.IsClassPrefix)
                    {
                        AddClassPrefixRoute(route.ClassName!, transformerBit);
                    }
                    else if (route.IsMethodSuffix)
                    {
                        AddMethodSuffixRoute(route.MethodName!, transformerBit);
                    }
                    else if (route.ClassName is not null && route.MethodName is not null)
                    {
                        AddRoute(_exactRoutes, new CallRouteKey(route.ClassName, route.MethodName), transformerBit);
                        exactLengthBloom |= ExactLengthBit(route.ClassName.Length, route.MethodName.Length);
                    }
                    else if (route.ClassName is not null)
                    {
                        AddRoute(_classRoutes, route.ClassName, transformerBit);
                        classLengthBloom |= LengthBit(route.ClassName.Length);
                    }
                    else
                    {
                        AddRoute(_methodRoutes, route.MethodName!, transformerBit);
                        methodLengthBloom |= LengthBit(route.MethodName!.Length);
                    }
                }
            }

            _fallbackMask = fallbackMask;
            _exactLengthBloom = exactLengthBloom;
            _classLengthBloom = classLengthBloom;
            _methodLengthBloom = methodLengthBloom;
            _requiresArgumentsMask = requiresArgumentsMask;
            _requiresInstanceIdMask = requiresInstanceIdMask;
            _mayChangeRoutingKeysMask = mayChangeRoutingKeysMask;
            // For example, three unrouted transformers give fallbackMask 0b111, which equals
            // AllTransformerMask, so the group is not selective.
            IsSelective = fallbackMask != AllTransformerMask;

            // Counts the unrouted transformers that come before the first routed one.
            int leading = 0;
            while (leading < _transformers.Length && _transformers[leading] is not RoutedTraceTransformer)
            {
                leading++;
            }

            LeadingFallbackCount = leading;
        }

        internal bool IsSelective { get; }
        internal int LeadingFallbackCount { get; }
        internal bool HasCallRequirements => _requiresArgumentsMask != 0 || _requiresInstanceIdMask != 0;

        /// <summary>
        /// Five transformers give 0b11111; the 64 guard is needed because C# masks the shift count,
        /// so 1UL &lt;&lt; 64 equals 1 and the subtraction would give 0.
        /// </summary>
        internal ulong AllTransformerMask => _transformers.Length >= 64 ? ulong.MaxValue : (1UL << _transformers.Length) - 1UL;

        internal bool MayChangeRoutingKeys(int transformerIndex)
        {
            return (_mayChangeRoutingKeysMask & (1UL << transformerIndex)) != 0;
        }

        internal static TransformerGroupDispatcher Get(List<ITraceTransformer> group)
        {
            // The table entry is created on first use and then chooses or rebuilds the dispatcher
            // for the list's current contents.
            return Cache.GetValue(group, static _ => new CacheEntry()).Get(group);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal ulong GetCandidateMask(MethodPair method)
        {
            return ApplyCallRequirements(GetBaseCandidateMask(method), method);
        }

        /// <summary>
        /// Starts from the fallback bits and ORs in every route kind that matches; each length
        /// filter is checked before its hash lookup, and each route kind is skipped when the name
        /// it needs is null.
        /// </summary>
        internal ulong GetBaseCandidateMask(MethodPair method)
        {
            var className = method.MethodInfo.ClassName;
            var methodName = method.MethodInfo.MethodName;
            ulong candidates = _fallbackMask;

            if (className is not null && (_classLengthBloom & LengthBit(className.Length)) != 0 &&
                _classRoutes.TryGetValue(className, out var classCandidates))
            {
                candidates |= classCandidates;
            }

            if (!string.IsNullOrEmpty(className) &&
                _classPrefixRoutes.TryGetValue(className[0], out var classPrefixCandidates))
            {
                for (int index = 0; index < classPrefixCandidates.Count; index++)
                {
                    var route = classPrefixCandidates[index];
                    // A class name can match several prefixes in one bucket, and every match adds
                    // its bits.
                    if (className.StartsWith(route.Prefix, StringComparison.Ordinal))
                    {
                        candidates |= route.Mask;
                    }
                }
            }

            if (methodName is not null && (_methodLengthBloom & LengthBit(methodName.Length)) != 0 &&
                _methodRoutes.TryGetValue(methodName, out var methodCandidates))
            {
                candidates |= methodCandidates;
            }

            if (!string.IsNullOrEmpty(methodName) &&
                _methodSuffixRoutes.TryGetValue(methodName[^1], out var suffixCandidates))
            {
                for (int index = 0; index < suffixCandidates.Count; index++)
                {
                    var route = suffixCandidates[index];
                    if (methodName.EndsWith(route.Suffix, StringComparison.Ordinal))
                    {
                        candidates |= route.Mask;
                    }
                }
            }

            if (className is not null && methodName is not null &&
                (_exactLengthBloom & ExactLengthBit(className.Length, methodName.Length)) != 0 &&
                _exactRoutes.TryGetValue(new CallRouteKey(className, methodName), out var exactCandidates))
            {
                candidates |= exactCandidates;
            }

            return candidates;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal ulong ApplyCallRequirements(ulong mask, MethodPair method)
        {
            // Transformers that need an instance id are dropped when there is no call or its
            // InstanceId is 0; transformers that need arguments are dropped when the arguments are
            // null or empty.
            if (_requiresInstanceIdMask != 0 && (method.Call is null || method.Call.InstanceId == 0))
            {
                mask &= ~_requiresInstanceIdMask;
            }

            if (_requiresArgumentsMask != 0 &&
                (method.Call?.Arguments is null || method.Call.Arguments.Count == 0))
            {
                mask &= ~_requiresArgumentsMask;
            }

            return mask;
        }

        internal ITraceTransformer TakeNext(ref ulong mask, out int index)
        {
            // Takes the lowest set bit and clears it: mask 0b1010 gives index 1 and leaves 0b1000.
            // The mask must be nonzero, since a zero mask gives index 64.
            index = System.Numerics.BitOperations.TrailingZeroCount(mask);
            mask &= mask - 1;
            return _transformers[index];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal ITraceTransformer TakeNextForExecution(ref ulong mask, out int index)
        {
            index = System.Numerics.BitOperations.TrailingZeroCount(mask);
            mask &= mask - 1;
            return _executionTransformers[index];
        }

        internal ulong GetCandidateMaskAfter(MethodPair method, int transformerIndex)
        {
            var mask = GetCandidateMask(method);
            // Keeps only the candidates after transformerIndex: index 2 clears bits 0 to 2 with
            // ~0b111. From index 63 on nothing remains, which also avoids a shift by 64.
            return transformerIndex >= 63 ? 0 : mask & ~((1UL << (transformerIndex + 1)) - 1);
        }

        /// <summary>
        /// Compares by reference at each position, so a list holding the same transformers in a
        /// different order does not match.
        /// </summary>
        private bool Matches(List<ITraceTransformer> group)
        {
            if (group.Count != _transformers.Length)
            {
                return false;
            }

            for (int index = 0; index < _transformers.Length; index++)
            {
                if (!ReferenceEquals(group[index], _transformers[index]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Both names are compared and hashed ordinally, which agrees with the ordinal string
        /// dictionaries.
        /// </summary>
        private readonly struct CallRouteKey : IEquatable<CallRouteKey>
        {
            private readonly string _className;
            private readonly string _methodName;

            internal CallRouteKey(string className, string methodName)
            {
                _className = className;
                _methodName = methodName;
            }

            public bool Equals(CallRouteKey other)
            {
                return string.Equals(_className, other._className, StringComparison.Ordinal) &&
                    string.Equals(_methodName, other._methodName, StringComparison.Ordinal);
            }

            public override bool Equals(object? obj)
            {
                return obj is CallRouteKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(
                    StringComparer.Ordinal.GetHashCode(_className),
                    StringComparer.Ordinal.GetHashCode(_methodName));
            }
        }

        private static void AddRoute<TKey>(Dictionary<TKey, ulong> routes, TKey key, ulong bit)
            where TKey : notnull
        {
            // A missing key leaves candidates at 0, so the first add stores the bit alone and
            // later adds OR into it.
            routes.TryGetValue(key, out var candidates);
            routes[key] = candidates | bit;
        }

        private void AddClassPrefixRoute(string prefix, ulong bit)
        {
            // An empty prefix has no first character to use as its bucket key.
            if (prefix.Length == 0)
            {
                throw new ArgumentException("Class-name routes cannot use an empty prefix.", nameof(prefix));
            }

            if (!_classPrefixRoutes.TryGetValue(prefix[0], out var routes))
            {
                routes = new List<ClassPrefixRoute>();
                _classPrefixRoutes.Add(prefix[0], routes);
            }

            for (int index = 0; index < routes.Count; index++)
            {
                if (string.Equals(routes[index].Prefix, prefix, StringComparison.Ordinal))
                {
                    // The struct is read-only, so a repeated prefix is merged by replacing the
                    // entry with the combined mask.
                    routes[index] = new ClassPrefixRoute(prefix, routes[index].Mask | bit);
                    return;
                }
            }

            routes.Add(new ClassPrefixRoute(prefix, bit));
        }

        private void AddMethodSuffixRoute(string suffix, ulong bit)
        {
            if (suffix.Length == 0)
            {
                throw new ArgumentException("Method-name routes cannot use an empty suffix.", nameof(suffix));
            }

            // Suffixes are bucketed by their last character, matching the lookup on
            // methodName[^1].
            var dispatchKey = suffix[^1];
            if (!_methodSuffixRoutes.TryGetValue(dispatchKey, out var routes))
            {
                routes = new List<MethodSuffixRoute>();
                _methodSuffixRoutes.Add(dispatchKey, routes);
            }

            for (int index = 0; index < routes.Count; index++)
            {
                if (string.Equals(routes[index].Suffix, suffix, StringComparison.Ordinal))
                {
                    routes[index] = new MethodSuffixRoute(suffix, routes[index].Mask | bit);
                    return;
                }
            }

            routes.Add(new MethodSuffixRoute(suffix, bit));
        }

        private static ulong LengthBit(int length)
        {
            // Lengths 3 and 67 both map to bit 3.
            return 1UL << (length & 63);
        }

        private static ulong ExactLengthBit(int classNameLength, int methodNameLength)
        {
            unchecked
            {
                // For example, class length 10 and method length 4 give 314 & 63 = 58.
                return 1UL << (((classNameLength * 31) + methodNameLength) & 63);
            }
        }

        private readonly struct ClassPrefixRoute
        {
            internal ClassPrefixRoute(string prefix, ulong mask)
            {
                Prefix = prefix;
                Mask = mask;
            }

            internal string Prefix { get; }
            internal ulong Mask { get; }
        }

        private readonly struct MethodSuffixRoute
        {
            internal MethodSuffixRoute(string suffix, ulong mask)
            {
                Suffix = suffix;
                Mask = mask;
            }

            internal string Suffix { get; }
            internal ulong Mask { get; }
        }
    }
}
