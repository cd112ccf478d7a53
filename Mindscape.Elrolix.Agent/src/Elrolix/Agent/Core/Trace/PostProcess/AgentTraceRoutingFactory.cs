/*
 * Builds the routing manager that sends processed trace bundles to one of three queues. A
 * catch-all default strategy runs the full filter set and feeds the post-processing queue. .NET
 * Framework bundles go to the thread-detection queue with a lighter filter set. .NET Core 3 and
 * later bundles go to the async correlation queue unfiltered. The predicates of the added
 * strategies overlap with the default, so the manager decides which match wins.
 */
using System;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using static Mindscape.Elrolix.APM.Messages.Binary.LanguageType;

namespace Elrolix.Agent.Core.Trace.PostProcess;

public sealed class AgentTraceRoutingFactory(IAgentConfiguration configuration, ILogger logger)
{
    public PostProcessingStrategyManager Create(
        IProcessingQueue<DetailsBundle> postProcessingQueue,
        IProcessingQueue<DetailsBundle> threadDetectionQueue,
        IProcessingQueue<DetailsBundle> asyncCorrelationQueue)
    {
        ArgumentNullException.ThrowIfNull(postProcessingQueue);
        ArgumentNullException.ThrowIfNull(threadDetectionQueue);
        ArgumentNullException.ThrowIfNull(asyncCorrelationQueue);

        // The default predicate accepts every bundle, including null. It is the only strategy here
        // with the duration threshold and the idle-loop filter.
        var defaultStrategy = new PostProcessingStrategy(
            bundle => true,
            [
                new PartialTraceFilter(),
                new PayloadStructureFilter(),
                new MinimumDurationFilter(configuration.MicrosecondThreshold),
                new SnowWhiteFilter(),
                new ThreadIdleLoopFilter(),
                new StaticResourceWebFilter()
            ],
            postProcessingQueue);

        var routingStrategyManager = new PostProcessingStrategyManager(defaultStrategy, configuration, logger);
        // The null-conditional chain makes a null bundle or a missing primary trace evaluate to
        // false rather than throw.
        routingStrategyManager.Add(new PostProcessingStrategy(
            bundle => bundle?.PrimaryTrace?.LanguageType == DotNetFramework,
            [
                new PartialTraceFilter(),
                new PayloadStructureFilter(),
                new SnowWhiteFilter(),
                new StaticResourceWebFilter()
            ],
            threadDetectionQueue));
        routingStrategyManager.Add(new PostProcessingStrategy(
            bundle => bundle?.PrimaryTrace is { LanguageType: DotNetCore, RuntimeDetails: DotNetCoreRuntimeDetails { RuntimeVersion.Major: >= 3 } },
            [], // no filters for .NET Core 3+ because we do want to see all frames, even the special macro placeholders
            asyncCorrelationQueue));

        return routingStrategyManager;
    }
}
