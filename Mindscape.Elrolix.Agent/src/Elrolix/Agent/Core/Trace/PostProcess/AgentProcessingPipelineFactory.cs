/*
 * Assembles one trace-processing pipeline per call by creating fresh internal queues and wiring
 * every worker to the queues it shares with its neighbours. Traces enter through the injected
 * inbound queue to the trace manager, whose router fans them out to the post-processing queue and
 * two thread-detection queues. Worker pools and correlation workers hand bundles through the
 * post-processing, live-blacklisting and sampling queues, and the sampling stage feeds the
 * injected relay queue. One date provider and one state mediator are shared within a pipeline. The
 * optional debug transmitter reaches only the router and the V2 correlation worker.
 */
using System.Threading.Channels;

using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Agent.Common.ProfilerConfiguration;
using Elrolix.Common.Primitive.DateProvider;

using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Core.Trace.PostProcess;

/// <summary>
/// Creates the concrete dependency set used when the agent starts its background pipeline.
/// </summary>
public sealed class AgentProcessingPipelineFactory
{
    /// <summary>
    /// Services injected once and reused by every Create call; the inbound and relay queues are
    /// therefore shared across pipelines, unlike the queues Create builds.
    /// </summary>
    private readonly IAgentConfiguration configuration;
    private readonly ILogger logger;
    private readonly ILogger<AgentProcessingPipeline> pipelineLogger;
    private readonly IAgentSettingsStore settingsStore;
    private readonly InboundTraceQueue inboundTraceQueue;
    private readonly RelayQueue relayQueue;
    private readonly IAsyncCorrelationManager asyncCorrelationManager;
    private readonly ProfiledApplicationMonitor profiledApplicationMonitor;
    private readonly AgentTraceRoutingFactory traceRoutingFactory;
    private readonly IApplicationSettingsManagementService applicationSettingsManagementService;
    private readonly IApplicationSettingsCache applicationSettingsCache;

    /// <summary>
    /// Captures the shared agent services needed to construct processing workers and queues.
    /// </summary>
    public AgentProcessingPipelineFactory(
        IAgentConfiguration configuration,
        ILogger logger,
        ILogger<AgentProcessingPipeline> pipelineLogger,
        IAgentSettingsStore settingsStore,
        InboundTraceQueue inboundTraceQueue,
        RelayQueue relayQueue,
        IAsyncCorrelationManager asyncCorrelationManager,
        ProfiledApplicationMonitor profiledApplicationMonitor,
        AgentTraceRoutingFactory traceRoutingFactory,
        IApplicationSettingsManagementService applicationSettingsManagementService,
        IApplicationSettingsCache applicationSettingsCache)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.pipelineLogger = pipelineLogger;
        this.settingsStore = settingsStore;
        this.inboundTraceQueue = inboundTraceQueue;
        this.relayQueue = relayQueue;
        this.asyncCorrelationManager = asyncCorrelationManager;
        this.profiledApplicationMonitor = profiledApplicationMonitor;
        this.traceRoutingFactory = traceRoutingFactory;
        this.applicationSettingsManagementService = applicationSettingsManagementService;
        this.applicationSettingsCache = applicationSettingsCache;
    }

    /// <summary>
    /// Creates a complete agent processing pipeline for the supplied runtime services.
    /// </summary>
    /// <param name="processConfigurationProvider">The resolved process-specific configuration provider.</param>
    /// <param name="traceTagger">The trace tagger used to resolve deployment tags.</param>
    /// <param name="blacklistFileWriter">The file writer used by live blacklisting.</param>
    /// <param name="debugDataTransmitter">The debug-data transmitter for capped/jettisoned bundles, or <see langword="null"/> when disabled.</param>
    /// <param name="cancellationToken">A token that stops the pipeline's background work.</param>
    public AgentProcessingPipeline Create(
        IProcessConfigurationProvider processConfigurationProvider,
        ITraceTagger traceTagger,
        IBlacklistFileWriter blacklistFileWriter,
        IDebugDataTransmitter? debugDataTransmitter,
        CancellationToken cancellationToken)
    {
        // Every internal queue gets the same capacity from configuration, and these six are new on
        // each call, so two pipelines never share internal queues.
        var threadDetectionQueue = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        var combinedThreadDetectionQueue = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        // The correlation stage uses its own queue type, unlike the other internal queues.
        var threadCorrelationQueue = new CorrelationQueue(configuration.MaximumInternalQueueLength);
        var postProcessingQueue = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        var samplingQueue = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        var liveBlacklistingQueue = new PostProcessingQueue(configuration.MaximumInternalQueueLength);
        // A single date provider instance is handed to sampling, correlation and the trace manager
        // so they read time from one source.
        IDateProvider dateProvider = Elrolix.Common.Primitive.DateProvider.DateProvider.Instance;
        // The same mediator object goes to the V2 correlation worker and to every post-processing
        // worker, which is how those stages share post-processing state.
        var stateMediator = new PostProcessingStateMediator();
        // The worker is always built, even when live blacklisting is off; only the analyzer it
        // receives changes, so the queue chain from live blacklisting to sampling stays connected.
        var liveBlacklistWorker = new LiveBlacklistWorker(
            liveBlacklistingQueue,
            samplingQueue,
            CreateLiveBlacklistAnalyzer(),
            processConfigurationProvider,
            settingsStore,
            blacklistFileWriter,
            logger);

        // The sampler factory also receives the pipeline's cancellation token and both application
        // settings services, which are injected at construction.
        var samplingWorker = new SamplingWorker(
            samplingQueue,
            relayQueue,
            new DataSamplerFactory(
                processConfigurationProvider,
                settingsStore,
                applicationSettingsManagementService,
                applicationSettingsCache,
                dateProvider,
                logger,
                cancellationToken),
            traceTagger,
            logger);

        // The strategy factory is given the same logger and date provider as the worker itself.
        var threadCorrelationWorker = new ThreadCorrelationWorker(
            threadCorrelationQueue,
            postProcessingQueue,
            logger,
            dateProvider,
            new ThreadCorrelationStrategyFactory(logger, dateProvider),
            cancellationToken);

        // This worker reads the combined detection queue that the router also receives, and writes
        // into the shared post-processing queue.
        var v2ThreadCorrelationWorker = new V2ThreadCorrelationWorker(
            combinedThreadDetectionQueue,
            postProcessingQueue,
            asyncCorrelationManager,
            new ExecutionFlowBundleWriter(),
            stateMediator,
            configuration,
            logger)
            {
                DebugDataTransmitter = debugDataTransmitter
            };

        // The router receives the three queues it can send traces to; without this link, nothing
        // drains into the detection or post-processing stages.
        var traceRouter = traceRoutingFactory.Create(postProcessingQueue, threadDetectionQueue, combinedThreadDetectionQueue);
        // The same possibly-null transmitter is given to the router as to the V2 worker.
        traceRouter.DebugDataTransmitter = debugDataTransmitter;

        var traceManager = new TraceManager(
            logger,
            inboundTraceQueue,
            traceRouter,
            processConfigurationProvider,
            dateProvider,
            configuration,
            profiledApplicationMonitor,
            cancellationToken);

        // Negative thread counts clamp to zero workers, so a setting of -2 yields an empty list
        // and 3 yields three instances. The lambda runs once per index, so each worker is a
        // distinct object over the same two queues. ToList creates them eagerly, once, rather than
        // on each enumeration.
        var postProcessingWorkers = Enumerable.Range(0, Math.Max(0, configuration.PostProcessingThreads))
            .Select<int, IBundleProcessingWorker>(_ => new PostProcessingWorker(
                postProcessingQueue,
                liveBlacklistingQueue,
                stateMediator,
                logger,
                configuration,
                settingsStore))
            .ToList();

        // This uses the same clamping and eager creation as the post-processing pool, but reads
        // the thread-processing count and links the detection queue to the correlation queue.
        var threadDetectionWorkers = Enumerable.Range(0, Math.Max(0, configuration.ThreadProcessingThreads))
            .Select<int, IBundleProcessingWorker>(_ => new ThreadDetectionWorker(
                threadDetectionQueue,
                threadCorrelationQueue,
                logger,
                configuration,
                settingsStore))
            .ToList();

        // The pipeline receives every queue, including the injected inbound and relay queues,
        // alongside all workers.
        return new AgentProcessingPipeline(
            traceManager,
            traceRouter,
            samplingWorker,
            liveBlacklistWorker,
            threadCorrelationWorker,
            v2ThreadCorrelationWorker,
            asyncCorrelationManager,
            postProcessingWorkers,
            threadDetectionWorkers,
            inboundTraceQueue,
            threadDetectionQueue,
            combinedThreadDetectionQueue,
            threadCorrelationQueue,
            postProcessingQueue,
            samplingQueue,
            relayQueue,
            pipelineLogger);
    }

    /// <summary>
    /// Builds the live blacklist analyzer used by the optional live blacklisting stage.
    /// </summary>
    private ILiveBlacklistTraceAnalyzer CreateLiveBlacklistAnalyzer()
    {
        // When the feature is off, the disabled analyzer stands in so that LiveBlacklistWorker
        // still has an analyzer to call.
        if (!configuration.LiveBlacklistingEnabled)
        {
            return new DisabledLiveBlacklistAnalyzer();
        }

        // The enabled analyzer gets exactly one evaluator here, built from the quick-method
        // duration threshold in microseconds and the quick-method counter.
        var analyzer = new LiveBlacklistTraceAnalyzer();
        analyzer.AddEvaluator(new MethodCallDurationEvaluator(
            configuration.QuickMethodDurationMicroseconds,
            configuration.QuickMethodCounter));

        return analyzer;
    }
}
