/*
 * Limits how many traces of each kind are sampled. Each bundle is reduced to a thumbprint: the
 * HTTP verb and URL, or the class and method of the entry point. Each thumbprint gets its own
 * token bucket, holding the same allowance per interval. TakeSample creates buckets when they are
 * first needed and, once per cleanup interval, removes buckets that have expired. The dictionary
 * has no locking of its own.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Sampling;

/// <summary>
/// A data sampler that supports thumb-printing traces, and offering different
/// allowances for different collections of traces.
/// </summary>
public class PerTraceThumbprintRateSampler : IDataSampler
{
    /// <summary>
    /// One bucket per distinct thumbprint. It grows with the number of URLs or entry points seen,
    /// and is kept in check by the periodic cleanup.
    /// </summary>
    private readonly Dictionary<TraceThumbprint, TokenBucket> _tokenBuckets;
    private readonly IDateProvider _dateProvider;
    private readonly int _maxPerInterval;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _cleanupInterval;
    /// <summary>
    /// The cleanup pass is skipped until this time is reached.
    /// </summary>
    private DateTime _nextCleanupUtc;

    private static readonly TimeSpan MinimumCleanupInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaximumCleanupInterval = TimeSpan.FromHours(1);

    public PerTraceThumbprintRateSampler(IDateProvider dateProvider, int maxPerInterval, TimeSpan interval)
    {
        _dateProvider = dateProvider;
        _maxPerInterval = maxPerInterval;
        _interval = interval;
        _tokenBuckets = new Dictionary<TraceThumbprint, TokenBucket>();
        _cleanupInterval = GetCleanupInterval(interval);
        // AddClamped keeps this from overflowing when the current time is close to
        // DateTime.MaxValue.
        _nextCleanupUtc = AddClamped(dateProvider.UtcNow, _cleanupInterval);
    }

    public TimeSpan Interval => _interval;

    public int MaxPerInterval => _maxPerInterval;

    internal int BucketCount => _tokenBuckets.Count;

    public bool TakeSample(DetailsBundle detailsBundle)
    {
        // A bundle with no primary trace is always rejected, and no bucket is created for it.
        if (!TryGetThumbprint(detailsBundle, out var thumbprint))
        {
            return false;
        }

        var now = _dateProvider.UtcNow;
        // The cleanup runs before the lookup, so a bucket removed here is recreated with a fresh
        // allowance if its thumbprint comes back.
        RemoveExpiredBucketsIfNeeded(now);

        if (!_tokenBuckets.TryGetValue(thumbprint, out var bucket))
        {
            bucket = CreateTokenBucket(now);
            _tokenBuckets.Add(thumbprint, bucket);
        }

        return bucket.Consume(1, now);
    }

    private TokenBucket CreateTokenBucket(DateTime now)
    {
        // Passes the allowance twice, together with the interval and the current time. Every new
        // bucket starts from the same settings.
        return new TokenBucket(_dateProvider, _maxPerInterval, _maxPerInterval, _interval, now);
    }

    private void RemoveExpiredBucketsIfNeeded(DateTime now)
    {
        if (now < _nextCleanupUtc)
        {
            return;
        }

        // The list is allocated only when at least one bucket has expired, so a pass that finds
        // nothing allocates nothing.
        List<TraceThumbprint> expiredThumbprints = null;

        foreach (var bucket in _tokenBuckets)
        {
            if (!bucket.Value.IsExpired(now))
            {
                continue;
            }

            expiredThumbprints ??= new List<TraceThumbprint>();
            expiredThumbprints.Add(bucket.Key);
        }

        if (expiredThumbprints != null)
        {
            // Keys are collected during the loop and removed afterwards, so the dictionary is not
            // changed while it is being enumerated.
            foreach (var thumbprint in expiredThumbprints)
            {
                _tokenBuckets.Remove(thumbprint);
            }
        }

        _nextCleanupUtc = AddClamped(now, _cleanupInterval);
    }

    /// <summary>
    /// Clamps the sampling interval to between 1 minute and 1 hour. For example, 30 s gives 1 min,
    /// 10 min stays 10 min, and 3 h gives 1 h.
    /// </summary>
    private static TimeSpan GetCleanupInterval(TimeSpan samplingInterval)
    {
        if (samplingInterval < MinimumCleanupInterval)
        {
            return MinimumCleanupInterval;
        }

        return samplingInterval > MaximumCleanupInterval ? MaximumCleanupInterval : samplingInterval;
    }

    private static DateTime AddClamped(DateTime value, TimeSpan interval)
    {
        // Compares ticks so that DateTime.Add cannot throw past MaxValue. Any sum that would go
        // beyond it becomes MaxValue.
        return interval.Ticks <= DateTime.MaxValue.Ticks - value.Ticks
            ? value.Add(interval)
            : DateTime.MaxValue;
    }

    private static bool TryGetThumbprint(DetailsBundle detailsBundle, out TraceThumbprint thumbprint)
    {
        var primaryTrace = detailsBundle.PrimaryTrace;
        if (primaryTrace == null)
        {
            thumbprint = default;
            return false;
        }

        if (primaryTrace is HttpTraceDetails httpTraceDetails)
        {
            // The wildcarded URL is preferred, so URLs that differ only in their variable parts
            // share one bucket. The raw URL is used only when the wildcarded one is empty.
            var url = string.IsNullOrEmpty(httpTraceDetails.WildcardedUrl)
                ? httpTraceDetails.Url
                : httpTraceDetails.WildcardedUrl;

            // If both URLs are empty, an HTTP trace falls through to the entry-point rule below.
            if (!string.IsNullOrEmpty(url))
            {
                thumbprint = TraceThumbprint.ForHttp(httpTraceDetails.Verb, url);
                return true;
            }
        }

        if (primaryTrace.EntryPoint != null)
        {
            var methods = primaryTrace.Methods;
            if (methods != null && methods.Count > 0)
            {
                // Defaults to the first method when no method's FunctionId matches the entry
                // point.
                var entryPointMethod = methods[0];
                for (var i = 0; i < methods.Count; i++)
                {
                    if (methods[i].FunctionId == primaryTrace.EntryPoint.FunctionId)
                    {
                        entryPointMethod = methods[i];
                        break;
                    }
                }

                thumbprint = TraceThumbprint.ForMethod(entryPointMethod.ClassName, entryPointMethod.MethodName);
                return true;
            }
        }

        // Traces with no usable URL, entry point or methods all share this single thumbprint, and
        // therefore one bucket.
        thumbprint = TraceThumbprint.EmptyTrace;
        return true;
    }

    public static PerTraceThumbprintRateSampler Create(IDateProvider dateProvider, ISamplingSettingsProvider samplingSettingsProvider)
    {
        // Reads the allowance (SampleAmount) and the interval from the settings factory.
        var settings = SamplingSettingsFactory.GetInstance().CreateTraceThumbprintSamplingSettings(samplingSettingsProvider);
        return new PerTraceThumbprintRateSampler(dateProvider, settings.SampleAmount, settings.Interval);
    }

    /// <summary>
    /// A value key made of a kind, a name and a qualifier. The kind keeps HTTP thumbprints apart
    /// from method thumbprints that use the same strings. Equality is ordinal, so it is
    /// case-sensitive.
    /// </summary>
    private readonly struct TraceThumbprint : IEquatable<TraceThumbprint>
    {
        private const byte HttpKind = 1;
        private const byte MethodKind = 2;

        private readonly byte _kind;
        private readonly string _name;
        private readonly string _qualifier;

        private TraceThumbprint(byte kind, string name, string qualifier)
        {
            _kind = kind;
            // Null parts are stored as empty strings, so null and "" give the same key and the
            // comparers never receive null.
            _name = name ?? string.Empty;
            _qualifier = qualifier ?? string.Empty;
        }

        internal static TraceThumbprint ForHttp(string verb, string url)
        {
            // The URL is the name and the verb is the qualifier. GET /a and POST /a therefore get
            // separate buckets.
            return new TraceThumbprint(HttpKind, url, verb);
        }

        internal static TraceThumbprint ForMethod(string className, string methodName)
        {
            return new TraceThumbprint(MethodKind, className, methodName);
        }

        internal static TraceThumbprint EmptyTrace { get; } = new TraceThumbprint(MethodKind, "Empty trace", string.Empty);

        public bool Equals(TraceThumbprint other)
        {
            return _kind == other._kind &&
                   StringComparer.Ordinal.Equals(_name, other._name) &&
                   StringComparer.Ordinal.Equals(_qualifier, other._qualifier);
        }

        public override bool Equals(object obj)
        {
            return obj is TraceThumbprint other && Equals(other);
        }

        public override int GetHashCode()
        {
            // The qualifier is left out of the hash, so keys that differ only in verb land in the
            // same hash bucket, and Equals tells them apart.
            return StringComparer.Ordinal.GetHashCode(_name) * 397 ^ _kind;
        }
    }
}
