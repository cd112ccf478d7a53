/*
 * Routes each finished bundle to the first added strategy whose Handles predicate accepts it. The
 * default strategy is used when none accepts it or when the PostProcessingStrategyDefaultOnly
 * custom setting is present. The chosen strategy's filters and the terminated-trace rule decide
 * whether the bundle goes on that strategy's queue, and counters record each outcome. When the
 * queue refuses a bundle, at most one such bundle per three seconds is sent as a debug package
 * through an optional transmitter.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Microsoft.Extensions.Logging;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class PostProcessingStrategyManager : IPostProcessingStrategyManager
{
    /// <summary>
    /// Minimum gap between two undelivered-data debug packages.
    /// </summary>
    private const int UndeliveredSamplingDelayInMillis = 3000;
    private readonly PostProcessingStrategy _default;
    private readonly List<PostProcessingStrategy> _strategies;
    private readonly IAgentConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly bool _discardTerminatedTraces;

    private bool _defaultOnly;
    private long _tracesProcessed;
    private long _tracesDelivered;
    private long _tracesFailedToDeliver;
    private long _tracesDiscardedByFilter;
    private long _tracesDiscardedAsTerminated;

    /// <summary>
    /// Starts at MinValue so the first failed enqueue is always sampled.
    /// </summary>
    private DateTime _nextUndeliveredSamplingTime = DateTime.MinValue;

    public PostProcessingStrategyManager(PostProcessingStrategy defaultStrategy, IAgentConfiguration configuration, ILogger logger)
    {
        if (defaultStrategy == null)
        {
            throw new ArgumentNullException(nameof(defaultStrategy));
        }
        if (logger == null)
        {
            throw new ArgumentNullException(nameof(logger));
        }

        _default = defaultStrategy;
        _strategies = new List<PostProcessingStrategy>();
        _logger = logger;

        _discardTerminatedTraces = configuration.DiscardTerminatedTraces;
        _configuration = configuration;
        // The custom setting only needs to be present; when it is, all bundles go to the default
        // strategy. It is read from the settings the agent started with, then on each change.
        _defaultOnly = _configuration.HasCustomSetting("PostProcessingStrategyDefaultOnly");
        _configuration.CustomSettingsChanged += (s, e) => { _defaultOnly = _configuration.HasCustomSetting("PostProcessingStrategyDefaultOnly"); };
    }

    public long TracesProcessed => _tracesProcessed;
    public long TracesDelivered => _tracesDelivered;
    public long TracesFailedToDeliver => _tracesFailedToDeliver;
    public long TracesDiscardedByFilter => _tracesDiscardedByFilter;
    public long TracesDiscardedAsTerminated => _tracesDiscardedAsTerminated;
    public long DeliveredToDefaultStrategy { get; private set; }
    public IDebugDataTransmitter DebugDataTransmitter { get; set; }

    public void Add(PostProcessingStrategy strategy)
    {
        if (strategy == null)
        {
            throw new ArgumentNullException(nameof(strategy));
        }

        _strategies.Add(strategy);
    }

    /// <summary>
    /// Strategies are tried in the order they were added, and the first match wins. The result says
    /// whether the bundle passed the filters and the terminated check, not whether the queue took
    /// it.
    /// </summary>
    public bool Deliver(DetailsBundle bundle)
    {
        if (!_defaultOnly)
        {
            foreach (var strategy in _strategies)
            {
                if (strategy.Handles(bundle))
                {
                    return DeliverUsingStrategy(strategy, bundle);
                }
            }
        }

        DeliveredToDefaultStrategy++;
        return DeliverUsingStrategy(_default, bundle);
    }

    private bool DeliverUsingStrategy(PostProcessingStrategy strategy, DetailsBundle bundle)
    {
        var valid = true;
        // Filters run in list order and the first rejection skips the rest. A null filter result
        // counts as acceptance, because the pattern matches only a result whose Success is false.
        if (strategy.Filters != null)
        {
            foreach (var filter in strategy.Filters)
            {
                var filterResult = filter.Accept(bundle);
                if (filterResult is { Success: false })
                {
                    _logger.Log(bundle.Key, LogLevel.Verbose, $"Discarding trace due to: {filterResult.Reason} ({filter.Name})");
                    _tracesDiscardedByFilter += 1;
                    valid = false;
                    break;
                }
            }
        }

        // This check runs even after a filter has rejected the bundle, so one bundle can raise
        // both discard counters. It looks only at the primary trace.
        if (bundle.PrimaryTrace.TerminationReason != TerminationReason.NotTerminated && _discardTerminatedTraces)
        {
            _tracesDiscardedAsTerminated += 1;
            valid = false;
        }

        // Counted for every bundle, whether or not it is delivered.
        _tracesProcessed += 1;

        if (valid)
        {
            if (strategy.DeliveryQueue.Enqueue(bundle))
            {
                _tracesDelivered += 1;
            }
            else
            {
                _tracesFailedToDeliver += 1;
                // A failure at time T sends a package and sets the next sampling time to T plus
                // 3000 ms; later failures before then only add to the failure count.
                if (DateTime.UtcNow > _nextUndeliveredSamplingTime)
                {
                    // If we failed to deliver this bundle, send it on as a debug package
                    DeliverDebugData(bundle, "undelivered", DebugDataFlag.UndeliveredData);
                    _nextUndeliveredSamplingTime = DateTime.UtcNow.AddMilliseconds(UndeliveredSamplingDelayInMillis);
                }
            }
        }

        return valid;
    }

    /// <summary>
    /// Does nothing when no transmitter is set or when its flags lack this flag. The package name
    /// is the bundle key with colons turned into dashes, then a dot and the suffix, so "a:b" with
    /// "undelivered" gives "a-b.undelivered".
    /// </summary>
    private void DeliverDebugData(DetailsBundle bundle, string suffix, DebugDataFlag flag)
    {
        var debugDataTransmitter = DebugDataTransmitter;
        if (debugDataTransmitter == null || !debugDataTransmitter.Flags.HasFlag(flag))
        {
            // no transmitter registered, which means the flag isn't being monitored
            return;
        }

        var packageName = bundle.Key.Replace(":", "-") + '.' + suffix;
        try
        {
            debugDataTransmitter.DeliverDebugPackage(flag, packageName, bundle.ToBytes());
        }
        catch (System.Threading.ThreadAbortException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create debug data package {PackageName}", packageName);
        }
    }
}
