using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Elrolix.Common.Primitive.DateProvider;
using Mindscape.Elrolix.Agent;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Services.Messaging;
using Mindscape.Elrolix.Agent.Statistics;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;
using Elrolix.Agent.Common.ProfilerConfiguration;
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Services;
using Elrolix.Agent.Core.Services.Configuration;
using Elrolix.Agent.Core.Services.Configuration.Impl;
using Elrolix.Agent.Core.Services.Configuration.LocalProcess;
using Elrolix.Agent.Core.Services.Messaging;
using Elrolix.Agent.Core.Statistics;
using Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Agent.Core.Transmitters;

namespace Elrolix.Agent.Core;

public class AgentHost
{
    private const int PeriodicStatsRefreshInterval = 3000;
    protected CancellationToken _stopToken;
    private readonly ILogger<AgentHost> logger;
    private readonly AgentStatistics _agentStatistics;
    protected readonly IAgentLogger AgentLogger;
    protected readonly IAgentConfiguration Configuration;
    protected readonly ILocalProcessNameResolver LocalProcessNameResolver;
    protected AgentSettingsStore AgentSettingsStore;
    protected ServerConfigurator ServerConfigurator;
    private IAgentManagementService _agentManagementService;
    private IApplicationSettingsManagementService _applicationSettingsManagementService;
    private IBlacklistFileWriter _blacklistFileWriter;
    private IDebugDataTransmitter _debugDataTransmitter;
    private TraceManager _traceManager;
    private IThreadCorrelationWorker _threadCorrelationWorker;
    private V2ThreadCorrelationWorker _v2ThreadCorrelationWorker;
    private readonly IAsyncCorrelationManager _asyncCorrelationManager;

    private readonly ProfiledApplicationMonitor profiledApplicationMonitor;

    private readonly ElrolixApiClient _elrolixApiClient;

    private readonly List<IBundleProcessingWorker> _postProcessingWorkers = new List<IBundleProcessingWorker>();
    private readonly List<IBundleProcessingWorker> _threadDetectionWorkers = new List<IBundleProcessingWorker>();
    private PostProcessingStrategyManager _postProcessingStrategyManager;
    private SamplingWorker _samplingWorker;
    private LiveBlacklistWorker _liveBlacklistWorker;
    private DateTime _agentStartTime;
    private readonly InboundTraceQueue _inboundTraceQueue;
    private PostProcessingQueue _threadDetectionInputQueue;
    private PostProcessingQueue _asyncCorrelationInputQueue;
    private CorrelationQueue _threadCorrelationInputQueue;
    private PostProcessingQueue _postProcessingInputQueue;
    private PostProcessingQueue _liveBlacklistingInputQueue;
    private PostProcessingQueue _samplingInputQueue;
    private readonly RelayQueue _relayQueue;
    private Task _statisticsRefreshThread;
    private CancellationTokenSource _statisticsRefreshCancellation;

    public AgentHost(
        ILogger<AgentHost> logger,
        IAgentLogger agentLogger,
        InboundTraceQueue inboundTraceQueue,
        IAgentConfiguration configuration,
        ILocalProcessNameResolver localProcessNameResolver,
        AgentStatistics agentStatistics,
        RelayQueue relayQueue,
        IAsyncCorrelationManager asyncCorrelationManager,
        ProfiledApplicationMonitor profiledApplicationMonitor,
        ElrolixApiClient elrolixApiClient)
    {
        this.logger = logger;

        _agentStatistics = agentStatistics;
        // The handler reads fields that are only assigned in StartProcessingPipeline. A refresh
        // raised before Start has run fails inside the handler's try block and is only logged.
        _agentStatistics.RefreshRequested += PopulateAgentStatistics;

        AgentLogger = agentLogger;
        _inboundTraceQueue = inboundTraceQueue;
        _relayQueue = relayQueue;
        _asyncCorrelationManager = asyncCorrelationManager;
        this.profiledApplicationMonitor = profiledApplicationMonitor;
        _elrolixApiClient = elrolixApiClient;

        Configuration = configuration;
        LocalProcessNameResolver = localProcessNameResolver;
        
        Configuration.CustomSettingsChanged += CustomSettingsChanged;
    }

    public Task Start(CancellationToken cancellationToken)
    {
        // The token is kept so that later custom-settings handlers can tie debug transmission and
        // the stats refresh to the agent's lifetime.
        _stopToken = cancellationToken;
        _agentStartTime = DateTime.UtcNow;

        // ToString(3) gives major.minor.build. The null-conditional operator logs an empty version
        // if the assembly has none.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        logger.Log(LogLevel.Information, "Starting Agent (Version: {Version:l})", version);
        logger.Log(LogLevel.Information, "Timing frequency is {Frequency:l}", TimeUtils.GetFrequency().ToString("N0"));

        Configuration.LogConfiguration(AgentLogger);

        var settingsFileStore = new SettingsFileStore(Configuration.SettingsDirectoryPath);
        var apiRequestHandler = new ApiRequestHandler(AgentLogger);
        
        AgentSettingsStore = CreateAgentSettingsStore(settingsFileStore);
        // The configured key replaces the stored default only when it is non-empty.
        if (!string.IsNullOrEmpty(Configuration.DefaultApiKey))
        {
            AgentSettingsStore.DefaultApiKey = Configuration.DefaultApiKey;
        }

        ServerConfigurator = new ServerConfigurator(AgentLogger, AgentSettingsStore, Configuration, AzureConfigurationHelper.InAzure); 
        _blacklistFileWriter = new BlacklistFileWriterService(Configuration, AgentLogger, AgentSettingsStore, Configuration.LiveBlacklistingEnabled);
        _agentManagementService = new AgentManagementService(Configuration, AgentSettingsStore, apiRequestHandler, AgentLogger);
        _applicationSettingsManagementService = new ApplicationSettingsManagementService(AgentLogger, _blacklistFileWriter, AgentSettingsStore);
    
        // A do-nothing transmitter stays in place until the DebugDataEnable custom setting is
        // seen.
        _debugDataTransmitter = new NullDebugDataTransmitter();

        StartAgentRegistration(cancellationToken);

        logger.LogInformation("Starting Processing Pipeline");
        StartProcessingPipeline(cancellationToken);
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is an override point for a different settings store. It is called before any service
    /// that depends on the store is built.
    /// </summary>
    protected virtual AgentSettingsStore CreateAgentSettingsStore(ISettingsFileStore settingsFileStore)
    {
        return new AgentSettingsStore(settingsFileStore, AgentLogger, "agent-configuration.json");
    }

    /// <summary>
    /// By default this does nothing. Derived hosts can register the agent here, and it runs before
    /// the pipeline starts.
    /// </summary>
    protected virtual void StartAgentRegistration(CancellationToken token)
    {
    }

    private void StartProcessingPipeline(CancellationToken cancellationToken)
    {
        // Every queue must exist before the workers and the live blacklist worker are built,
        // because those capture the queue instances. Bundles flow from thread detection to thread
        // correlation, then to post processing, live blacklisting, sampling and finally the relay
        // queue.
        _threadDetectionInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
        _asyncCorrelationInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
        // The thread correlation queue takes no length limit, unlike the other internal queues.
        _threadCorrelationInputQueue = new CorrelationQueue();
        _postProcessingInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
        _samplingInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength);
        _liveBlacklistingInputQueue = new PostProcessingQueue(Configuration.MaximumInternalQueueLength); 


        // Application settings are updated before the configuration provider and the workers are
        // created, so those see the current settings when they start.
        _applicationSettingsManagementService.UpdateAll(cancellationToken);

        var dateProvider = DateProvider.Instance;
        var processConfigMapperFactory = new ProcessConfigurationMapperFactory(new InAzureHelper());

        var configMappers = processConfigMapperFactory.CreateTypeAwareConfigMappers();

        var processConfigurationProvider = CreateProcessConfigurationProvider(cancellationToken, configMappers);

        var dataSamplerFactory = new DataSamplerFactory(processConfigurationProvider, AgentSettingsStore, DateProvider.Instance, AgentLogger, cancellationToken);

        var traceTagger = GetTraceTagger(dateProvider, processConfigurationProvider);

        // This must come after the live blacklisting and sampling queues are assigned, because the
        // factory reads those fields.
        _liveBlacklistWorker = CreateLiveBlacklistWorker(processConfigurationProvider, cancellationToken);
        _samplingWorker = new SamplingWorker(_samplingInputQueue, _relayQueue, dataSamplerFactory, traceTagger, AgentLogger, cancellationToken);

        var threadCorrelationStrategyFactory = new ThreadCorrelationStrategyFactory(AgentLogger, dateProvider);
        _threadCorrelationWorker = new ThreadCorrelationWorker(
            _threadCorrelationInputQueue,
            _postProcessingInputQueue,
            AgentLogger,
            DateProvider.Instance,
            threadCorrelationStrategyFactory,
            cancellationToken);

        var postProcessingStateMediator = new PostProcessingStateMediator();

        // V2 correlation reads the async correlation queue and writes into the same
        // post-processing queue as the thread correlation worker.
        _v2ThreadCorrelationWorker = new V2ThreadCorrelationWorker(
            _asyncCorrelationInputQueue,
            _postProcessingInputQueue,
            _asyncCorrelationManager,
            new ExecutionFlowBundleWriter(),
            postProcessingStateMediator,
            Configuration,
            AgentLogger,
            cancellationToken);
        // This passes the transmitter held at this moment. Later reassignments of the field are
        // not seen here.
        _v2ThreadCorrelationWorker.DebugDataTransmitter = _debugDataTransmitter;

        //
        // Setup the post processing strategies for the agent
        //
        // Strategy for processing thread detection
        //
        bool ThreadDetectionPredicate(DetailsBundle bundle)
        {
            // Thread detection accepts every bundle. Its filters decide what is kept.
            return true;
        }

        var threadDetectionStrategy = new PostProcessingStrategy(
            ThreadDetectionPredicate,
            new List<IBundleFilter>
            {
                new PartialTraceFilter(), 
                new PayloadStructureFilter(),
                new SnowWhiteFilter(), 
                new StaticResourceWebFilter()

            },
            _threadDetectionInputQueue);

        bool AsyncCorrelationPredicate(DetailsBundle m)
        {
            // Async correlation takes only .NET Framework traces whose runtime minor version is at
            // least 3. The major version is not checked, so 4.5 and 2.3 both match, while 4.0 does
            // not.
            return m is not null &&
                   m.PrimaryTrace is not null &&
                   m.PrimaryTrace.LanguageType == LanguageType.DotNetFramework &&
                   m.PrimaryTrace.RuntimeDetails is DotNetFrameworkRuntimeDetails dotNetRuntimeDetails &&
                   dotNetRuntimeDetails.RuntimeVersion.Minor >= 3;
        }

        var asyncCorrelationStrategy = new PostProcessingStrategy(
            AsyncCorrelationPredicate,
            new List<IBundleFilter>(),
            _asyncCorrelationInputQueue);

        // This is the default strategy handed to the manager, not one added with Add. Its filter
        // list adds a minimum-duration filter and an idle-loop filter to the thread detection
        // filters.
        var corePostProcessingStrategy = new PostProcessingStrategy(
            bundle => true,
            new List<IBundleFilter>
            {
                new PartialTraceFilter(),
                new PayloadStructureFilter(),
                new MinimumDurationFilter(Configuration.MicrosecondThreshold),
                new SnowWhiteFilter(),
                new ThreadIdleLoopFilter(),
                new StaticResourceWebFilter()
            },
            _postProcessingInputQueue);

        _postProcessingStrategyManager = new PostProcessingStrategyManager(corePostProcessingStrategy, Configuration, AgentLogger);
        _postProcessingStrategyManager.Add(threadDetectionStrategy);
        _postProcessingStrategyManager.Add(asyncCorrelationStrategy);
        _postProcessingStrategyManager.DebugDataTransmitter = _debugDataTransmitter;

        _traceManager = new TraceManager(
            AgentLogger,
            _inboundTraceQueue,
            _postProcessingStrategyManager,
            processConfigurationProvider,
            dateProvider,
            Configuration,
            ServerConfigurator,
            profiledApplicationMonitor,
            cancellationToken);

        // Listeners are attached before the trace manager's Execute call, so they are present for
        // any process start it reports.
        foreach (var processStartedListener in configMappers.OfType<IProcessStartedListener>())
        {
            _traceManager.ProcessStarted += processStartedListener.ProcessStarted;
        }
        
        var messageProcessorContext = new MessageProcessorContext
        {
            Logger = AgentLogger,
            AgentStatistics = _agentStatistics,
            AgentConfiguration = Configuration,
            AgentManagementService = _agentManagementService,
            ApplicationSettingsManagementService = _applicationSettingsManagementService,
            DebugDataTransmitter = _debugDataTransmitter
        };

        var apiMessageProcessor = new ApiMessageProcessor(messageProcessorContext, cancellationToken);


        AgentLogger.Log("Starting Live Blacklisting Worker thread");
        _liveBlacklistWorker.Execute(cancellationToken);

        AgentLogger.Log("Starting Sampling Worker thread");
        _samplingWorker.Execute(cancellationToken);

        AgentLogger.Log($"Starting {Configuration.PostProcessingThreads} Post Processing Worker(s)");
        // With zero configured threads, no post-processing worker is created.
        for (var i = 0; i < Configuration.PostProcessingThreads; i++)
        {
            var postProcessingWorker = new PostProcessingWorker(
                _postProcessingInputQueue,
                _liveBlacklistingInputQueue,
                postProcessingStateMediator,
                AgentLogger,
                Configuration,
                AgentSettingsStore,
                cancellationToken);
            _postProcessingWorkers.Add(postProcessingWorker);
            postProcessingWorker.Execute(cancellationToken);
        }

        AgentLogger.Log($"Starting {Configuration.ThreadProcessingThreads} Thread Detection Worker(s)");
        // With zero configured threads, no thread detection worker is created.
        for (var i = 0; i < Configuration.ThreadProcessingThreads; i++)
        {
            var threadDetectionWorker = new ThreadDetectionWorker(
                _threadDetectionInputQueue, 
                _threadCorrelationInputQueue,
                AgentLogger,
                Configuration,
                AgentSettingsStore,
                cancellationToken);
            _threadDetectionWorkers.Add(threadDetectionWorker);
            threadDetectionWorker.Execute(cancellationToken);
        }

        AgentLogger.Log("Starting Thread Correlation Worker thread");
        _threadCorrelationWorker.Execute(cancellationToken);

        AgentLogger.Log("Starting V2 Thread Correlation Worker thread");
        _v2ThreadCorrelationWorker.Execute(cancellationToken);

        AgentLogger.Log("Starting Trace Manager thread");
        _traceManager.Execute(cancellationToken);

        AgentLogger.Log("Starting API Message processor");
        apiMessageProcessor.Execute(cancellationToken);

        StartDebugService(cancellationToken);

        AgentLogger.Log("Initialization completed, listening for data...");
    }

    protected virtual void StartDebugService(CancellationToken cancellationToken)
    {
    }

    protected virtual void StopDebugService()
    {
    }

    protected virtual TraceTagger GetTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
    {
        AgentLogger.LogDebug("Setting up tags from system info, Azure Metadata API, and AWS Metadata API");

        var traceTagger = new TraceTagger(dateProvider, AgentLogger, 1800);
        var azureMetadataUri = new Uri(
            $"http://{Configuration.AzureMetadataHost}/metadata/instance?api-version=2017-08-01");
        var azureHttpMetadataService = new AzureInstanceMetadataService(
            new HttpClientFactory(),
            azureMetadataUri,
            AgentLogger);

        var awsMetadataUri = new Uri($"http://{Configuration.AWSMetadataHost}/2016-09-02/meta-data/");
        var awsInfoService = new AWSInstanceMetadataService(
            new HttpClientFactory(),
            awsMetadataUri,
            AgentLogger);

        //
        // Preload the instance info in another thread so that 
        // everything is ready to go at first request.
        //

        Task.Run(() => PreloadInstanceMetadata(awsInfoService));
        Task.Run(() => PreloadInstanceMetadata(azureHttpMetadataService));

        traceTagger.AddTagPairSource(new SystemTagPairSource(processConfigurationProvider));
        traceTagger.AddTagPairSource(azureHttpMetadataService);
        traceTagger.AddTagPairSource(awsInfoService);

        return traceTagger;
    }

    protected LiveBlacklistWorker CreateLiveBlacklistWorker(IProcessConfigurationProvider processConfigurationProvider, CancellationToken cancellationToken)
    {
        ILiveBlacklistTraceAnalyzer liveBlacklistTraceAnalyzer;

        if (Configuration.LiveBlacklistingEnabled)
        {
            liveBlacklistTraceAnalyzer = new LiveBlacklistTraceAnalyzer();
            liveBlacklistTraceAnalyzer.AddEvaluator(new MethodCallDurationEvaluator(Configuration.QuickMethodDurationMicroseconds, Configuration.QuickMethodCounter));
        }
        else
        {
            liveBlacklistTraceAnalyzer = new DisabledLiveBlacklistAnalyzer();
        }

        LiveBlacklistWorker liveBlacklistWorker = new LiveBlacklistWorker(
            _liveBlacklistingInputQueue, 
            _samplingInputQueue,
            liveBlacklistTraceAnalyzer,
            processConfigurationProvider,
            AgentSettingsStore,
            _blacklistFileWriter,
            AgentLogger,
            cancellationToken);
            
        return liveBlacklistWorker;
    }

    /// <summary>
    /// Every exception from LoadInfo is caught and logged at debug level only, because a host
    /// outside that cloud is expected to fail to connect.
    /// </summary>
    protected void PreloadInstanceMetadata(IInstanceMetadataService service)
    {
        try
        {
            service.LoadInfo();
        }
        catch
        {
            AgentLogger.LogDebug("Unable to connect to " + service.GetType().Name);
        }
    }

    protected virtual IProcessConfigurationProvider CreateProcessConfigurationProvider(CancellationToken cancellationToken, IEnumerable<ITypeAwareProcessConfigurationMapper> configMappers)
    {
        var localProcessNameResolver = new LocalProcessNameResolver();
        var processConfigurationProvider = new ProcessConfigurationService(AgentSettingsStore, ServerConfigurator, configMappers, localProcessNameResolver, AgentLogger);
        
        AgentLogger.Log("Starting Process Configuration Provider thread");
        // The provider's worker starts here, before any pipeline worker that reads from it.
        processConfigurationProvider.Execute(cancellationToken);
        return processConfigurationProvider;
    }

    /// <summary>
    /// The first refresh happens one interval (3000 ms) after the timer starts, not immediately.
    /// Cancellation surfaces as OperationCanceledException, which ends the loop quietly.
    /// </summary>
    private async Task PeriodicStatisticRefresh(CancellationToken token)
    {
        var ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(PeriodicStatsRefreshInterval));
        try
        {
            while (await ticker.WaitForNextTickAsync(token))
            {
                PopulateAgentStatistics(_agentStatistics, null);
            }
        }
        catch (OperationCanceledException)
        {
            // pass
        }
    }

    private void PopulateAgentStatistics(object sender, EventArgs args)
    {
        try
        {
            // The refresh event and the periodic timer both pass the statistics object as the
            // sender. Any other sender leaves the statistics untouched.
            if (sender is not AgentStatistics agentStatistics) return;
            agentStatistics.TraceStatistics.UpTime = (DateTime.UtcNow - _agentStartTime).TotalMilliseconds;
            agentStatistics.TraceStatistics.TotalProcessed = _traceManager.TracesProcessed;
            agentStatistics.TraceStatistics.PostProcessed = _postProcessingWorkers.Sum(w => w.PostProcessed);
            agentStatistics.TraceStatistics.DiscardedBySampling = _samplingWorker?.DroppedFromSampling ?? 0;
            agentStatistics.TraceStatistics.DiscardedByPostProcessingFilter = _postProcessingWorkers.Sum(w => w.DiscardedByFilter);
            agentStatistics.TraceStatistics.DiscardedByProfilerSampling = _traceManager.TracesDiscardedAsProfilerSampled;
            agentStatistics.TraceStatistics.DiscardedByFilter = _postProcessingStrategyManager.TracesDiscardedByFilter;
            agentStatistics.TraceStatistics.DiscardedAsTerminated = _traceManager.TracesDiscardedAsTerminated + _postProcessingStrategyManager.TracesDiscardedAsTerminated;
            agentStatistics.TraceStatistics.TotalThreadCorrelationProcessingTimeInMillis = _threadCorrelationWorker.TotalProcessingTimeInMillis;
            agentStatistics.TraceStatistics.TotalSamplingTimeInMillis = _samplingWorker.TotalProcessingTimeInMillis;
            agentStatistics.TraceStatistics.TotalFilterTimeInMillis = _traceManager.TotalFilterTimeInMillis;
            agentStatistics.TraceStatistics.TotalPostProcessingTimeInMillis = _postProcessingWorkers.Sum(w => w.TotalProcessingTimeInMillis);
            agentStatistics.TraceStatistics.TotalThreadDetectionProcessingTimeInMillis = _threadDetectionWorkers.Sum(w => w.TotalProcessingTimeInMillis);

            agentStatistics.CommandStatistics.CommandsParsed = _traceManager.CommandsParsed;
            agentStatistics.CommandStatistics.CommandsApplied = _traceManager.CommandsApplied;
            agentStatistics.CommandStatistics.CommandsRejectedTraceBuilderLimit = _traceManager.CommandsRejectedTraceBuilderLimit;

            // ProcessingQueueLength is not assigned here. This line only folds whatever value it
            // already holds into its high watermark.
            agentStatistics.QueueStatistics.ProcessingQueueLength_HighWatermark = Math.Max(agentStatistics.QueueStatistics.ProcessingQueueLength, agentStatistics.QueueStatistics.ProcessingQueueLength_HighWatermark);
            agentStatistics.QueueStatistics.ThreadDetectionQueueLength = _threadDetectionInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.ThreadDetectionQueueLength_HighWatermark = Math.Max(agentStatistics.QueueStatistics.ThreadDetectionQueueLength, agentStatistics.QueueStatistics.ThreadDetectionQueueLength_HighWatermark);

            agentStatistics.QueueStatistics.ThreadCorrelationQueueLength = _threadCorrelationInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.ThreadCorrelationQueueLength_HighWatermark = Math.Max(agentStatistics.QueueStatistics.ThreadCorrelationQueueLength, agentStatistics.QueueStatistics.ThreadCorrelationQueueLength_HighWatermark);

            agentStatistics.QueueStatistics.AsyncCorrelationQueueLength = _asyncCorrelationInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.AsyncCorrelationQueueLength_HighWatermark = Math.Max(agentStatistics.QueueStatistics.AsyncCorrelationQueueLength, agentStatistics.QueueStatistics.AsyncCorrelationQueueLength_HighWatermark);

            agentStatistics.QueueStatistics.PostProcessingQueueLength = _postProcessingInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.PostProcessingQueueLength_HighWatermark = Math.Max(agentStatistics.QueueStatistics.PostProcessingQueueLength, agentStatistics.QueueStatistics.PostProcessingQueueLength_HighWatermark);

            agentStatistics.QueueStatistics.SamplingQueueLength = _samplingInputQueue?.Count ?? 0;
            agentStatistics.QueueStatistics.SamplingQueueLength_HighWatermark = Math.Max(agentStatistics.QueueStatistics.SamplingQueueLength, agentStatistics.QueueStatistics.SamplingQueueLength_HighWatermark);

            agentStatistics.QueueStatistics.RelayQueueLength = _relayQueue.Count;
            agentStatistics.QueueStatistics.RelayQueueLength_HighWatermark = Math.Max( agentStatistics.QueueStatistics.RelayQueueLength, agentStatistics.QueueStatistics.RelayQueueLength_HighWatermark );
            
            agentStatistics.EnvironmentStatistics.ProcessPrivateWorkingSet_HighWatermark = Math.Max(agentStatistics.EnvironmentStatistics.ProcessPrivateWorkingSet, agentStatistics.EnvironmentStatistics.ProcessPrivateWorkingSet_HighWatermark);
            // The free-memory low watermark uses Math.Min, so it only ever moves down. Its lowest
            // reachable value depends on what the field held at first.
            agentStatistics.EnvironmentStatistics.SystemFreeMemory_LowWatermark = Math.Min(agentStatistics.EnvironmentStatistics.SystemFreeMemory, agentStatistics.EnvironmentStatistics.SystemFreeMemory_LowWatermark);

            agentStatistics.CorrelationStatistics.CurrentExecutionFlowCount = _v2ThreadCorrelationWorker.CurrentExecutionFlowCount;
            agentStatistics.CorrelationStatistics.CurrentExecutionFlowCount_HighWatermark = Math.Max(agentStatistics.CorrelationStatistics.CurrentExecutionFlowCount, agentStatistics.CorrelationStatistics.CurrentExecutionFlowCount_HighWatermark);

            agentStatistics.CorrelationStatistics.CurrentFragmentCount = _v2ThreadCorrelationWorker.CurrentFragmentCount;
            agentStatistics.CorrelationStatistics.CurrentFragmentCount_HighWatermark = Math.Max(agentStatistics.CorrelationStatistics.CurrentFragmentCount, agentStatistics.CorrelationStatistics.CurrentFragmentCount_HighWatermark);
            
            agentStatistics.CorrelationStatistics.StrategyManager_TracesProcessed = _postProcessingStrategyManager.TracesProcessed;
            agentStatistics.CorrelationStatistics.StrategyManager_TracesDelivered = _postProcessingStrategyManager.TracesDelivered;
            agentStatistics.CorrelationStatistics.StrategyManager_TracesFailedToDeliver = _postProcessingStrategyManager.TracesFailedToDeliver;
            agentStatistics.CorrelationStatistics.StrategyManager_TracesDiscardedByFilter = _postProcessingStrategyManager.TracesDiscardedByFilter;
            agentStatistics.CorrelationStatistics.StrategyManager_TracesDiscardedAsTerminated = _postProcessingStrategyManager.TracesDiscardedAsTerminated;
            agentStatistics.CorrelationStatistics.StrategyManager_TracesDeliveredToDefaultStrategy = _postProcessingStrategyManager.DeliveredToDefaultStrategy;

            agentStatistics.CorrelationStatistics.BundlesHandled = _v2ThreadCorrelationWorker.BundlesHandled;
            agentStatistics.CorrelationStatistics.BundlesAccepted = _v2ThreadCorrelationWorker.BundlesAccepted;
            agentStatistics.CorrelationStatistics.BundlesRejectedByFilter = _v2ThreadCorrelationWorker.BundlesRejectedByFilter;
            agentStatistics.CorrelationStatistics.BundlesFailedToParse = _v2ThreadCorrelationWorker.BundlesFailedToParse;
            agentStatistics.CorrelationStatistics.BundlesDiscardedDueToMissingInfo = _v2ThreadCorrelationWorker.BundlesDiscardedDueToMissingInfo;

            agentStatistics.CorrelationStatistics.FlowsCompleted = _v2ThreadCorrelationWorker.FlowsCompleted;
            agentStatistics.CorrelationStatistics.FlowsExpiredDueToTimeout = _v2ThreadCorrelationWorker.FlowsExpiredDueToTimeout;
            agentStatistics.CorrelationStatistics.FlowsExpiredDueToMaximumFragments = _v2ThreadCorrelationWorker.FlowsExpiredDueToMaximumFragments;
            agentStatistics.CorrelationStatistics.FlowsFailedToSolve = _v2ThreadCorrelationWorker.FlowsFailedToSolve;
            agentStatistics.CorrelationStatistics.FlowsFailedToWrite = _v2ThreadCorrelationWorker.FlowsFailedToWrite;
            agentStatistics.CorrelationStatistics.FlowsWritten = _v2ThreadCorrelationWorker.FlowsWritten;
            agentStatistics.CorrelationStatistics.FragmentsExpiredDueToTimeout = _v2ThreadCorrelationWorker.FragmentsExpiredDueToTimeout;

            agentStatistics.CorrelationStatistics.TotalFilterTime = _v2ThreadCorrelationWorker.TotalFilterTime;
            agentStatistics.CorrelationStatistics.LastFilterTime = _v2ThreadCorrelationWorker.LastFilterTime;
            agentStatistics.CorrelationStatistics.TotalParsingTime = _v2ThreadCorrelationWorker.TotalParsingTime;
            agentStatistics.CorrelationStatistics.LastParsingTime = _v2ThreadCorrelationWorker.LastParsingTime;
            // The maximum is taken only over the values seen at refresh times. A longer parse that
            // happens between two refreshes is missed if the last value was overwritten first.
            agentStatistics.CorrelationStatistics.MaxParsingTime = Math.Max(agentStatistics.CorrelationStatistics.LastParsingTime, agentStatistics.CorrelationStatistics.MaxParsingTime);

            agentStatistics.CorrelationStatistics.TotalSolvingTime = _v2ThreadCorrelationWorker.TotalSolvingTime;
            agentStatistics.CorrelationStatistics.LastSolvingTime = _v2ThreadCorrelationWorker.LastSolvingTime;
            agentStatistics.CorrelationStatistics.MaxSolvingTime = Math.Max(agentStatistics.CorrelationStatistics.LastSolvingTime, agentStatistics.CorrelationStatistics.MaxSolvingTime);

            // This guard stops a division by zero before any bundle is handled. For example, a
            // TotalFilterTime of 500 over 4 bundles gives an AverageFilterTime of 125. The
            // averages keep their previous values until the first bundle arrives.
            if (_v2ThreadCorrelationWorker.BundlesHandled > 0)
            {
                agentStatistics.CorrelationStatistics.AverageFilterTime = _v2ThreadCorrelationWorker.TotalFilterTime / _v2ThreadCorrelationWorker.BundlesHandled;
                agentStatistics.CorrelationStatistics.AverageParsingTime = _v2ThreadCorrelationWorker.TotalParsingTime / _v2ThreadCorrelationWorker.BundlesHandled;
            }
        }
        catch (ThreadAbortException)
        {
            // STOP!
            throw;
        }
        catch (Exception ex)
        {
            AgentLogger.LogException(ex);
            // Swallow exceptions!
        }
    }

    private void PopulateProcessStatistics(AgentStatistics agentStatistics)
    {
        try
        {
            // The per-process counts are reset and then rebuilt from the active traces. High
            // watermarks are not reset.
            foreach (var s in agentStatistics.ProcessStatistics)
            {
                s.ActiveBuilders = 0;
                s.ActiveThreadCount = 0;
                s.TotalThreadCount = 0;
            }

            // The active traces are copied first so that the loop works on a snapshot while the
            // trace manager keeps changing them.
            var traces = _traceManager.ActiveTraces.ToList();
            foreach (var kvp in traces)
            {
                // If two entries share a process id, SingleOrDefault throws. The outer catch then
                // logs the exception and ends this refresh.
                var processStats = agentStatistics.ProcessStatistics.SingleOrDefault(s => s.ProcessId == kvp.Value?.ProcessId);
                if (processStats is null)
                {
                    processStats = new ProcessStatistics(kvp.Value.ProcessId);
                    agentStatistics.ProcessStatistics.Add(processStats);
                }

                processStats.ActiveBuilders++;
                processStats.ActiveBuilders_HighWatermark = Math.Max(processStats.ActiveBuilders_HighWatermark, processStats.ActiveBuilders);
                processStats.ActiveThreadCount += kvp.Value.Threads.Where(t => t is not null).Where(t => t.Finalized is false).Count();
                processStats.ActiveThreadCount_HighWatermark = Math.Max(processStats.ActiveThreadCount_HighWatermark, processStats.ActiveThreadCount);
                processStats.TotalThreadCount += kvp.Value.Threads.Where(t => t is not null).Count();
                processStats.TotalThreadCount_HighWatermark = Math.Max(processStats.TotalThreadCount_HighWatermark, processStats.TotalThreadCount);

                try
                {
                    if (_traceManager.CommandCounters.ContainsKey(kvp.Value.ProcessId))
                    {
                        var commandCounts = new Dictionary<string, int>();
                        // The counters are copied with ToList before they are read, because they
                        // can change concurrently. The concurrency exceptions caught below skip
                        // only the current process.
                        foreach (var ccKvp in _traceManager.CommandCounters[kvp.Value.ProcessId].ToList())
                        {
                            commandCounts.Add(ccKvp.Key.ToString(), ccKvp.Value);
                        }

                        var sortedCommands = commandCounts.ToList();
                        // The comparison is reversed, so the sort is in descending order of count.
                        sortedCommands.Sort((kvp1, kvp2) => kvp2.Value.CompareTo(kvp1.Value));
                        // The sorted order is carried into the dictionary. Callers that rely on
                        // that order rely on Dictionary's insertion order.
                        processStats.CommandCounts = sortedCommands.ToDictionary(ccKvp => ccKvp.Key, ccKvp => ccKvp.Value);
                    }

                    if (_traceManager.FunctionCounters.ContainsKey(kvp.Value.ProcessId))
                    {
                        var counts = new Dictionary<string, int>();

                        var methodCache = _traceManager.MethodCaches.ContainsKey(kvp.Value.ProcessId)
                                                ? _traceManager.MethodCaches[kvp.Value.ProcessId].MethodCache
                                                : null;

                        foreach (var fcKvp in _traceManager.FunctionCounters[kvp.Value.ProcessId].ToList())
                        {
                            // Without a method cache, or without an entry for this id, the method
                            // is shown by its id only, for example "Unknown method (#42)".
                            var methodInfo = methodCache != null ? methodCache.GetById(fcKvp.Key) : null;
                            var methodDescription = methodInfo is null
                                ? $"Unknown method (#{fcKvp.Key})"
                                : $"{methodInfo.FullName} (#{fcKvp.Key})";

                            counts.Add(methodDescription, fcKvp.Value);
                        }

                        var sortedCounts = counts.ToList();
                        sortedCounts.Sort((kvp1, kvp2) => kvp2.Value.CompareTo(kvp1.Value));

                        // Remove anything beyond the top 50
                        sortedCounts = sortedCounts.Take(50).ToList();

                        // Replace the property value with the sorted results
                        processStats.HighUseFunctions = sortedCounts.ToDictionary(sortedPair => sortedPair.Key,
                                                                                 sortedPair => sortedPair.Value);
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // Swallow this exception
                }
                catch (ArgumentException)
                {
                    // Swallow this exception
                }
                catch (InvalidOperationException)
                {
                    // Swallow this exception
                }
            }

            //
            // Now update the agent stats for the filter-counts
            //

            agentStatistics.TraceStatistics.FilterCounts.Clear();

            // The counts are rebuilt from nothing on each call: first the trace manager's counts,
            // then the counts from each post-processing worker are added on top. For example, a
            // filter with 3 in the trace manager and 2 in a worker shows 5.
            foreach (var kvp in _traceManager.FilterCounts)
            {
                agentStatistics.TraceStatistics.FilterCounts.Add(kvp.Key, kvp.Value);    
            }

            // The explicit cast in foreach throws InvalidCastException for any worker that is not
            // a PostProcessingWorker. That exception is caught by the outer handler.
            foreach (PostProcessingWorker worker in _postProcessingWorkers)
            {
                if (worker is null) continue;

                foreach (var kvp in worker.FilterCounts)
                {
                    if (agentStatistics.TraceStatistics.FilterCounts.ContainsKey(kvp.Key))
                    {
                        agentStatistics.TraceStatistics.FilterCounts[kvp.Key] += kvp.Value;
                    }
                    else
                    {
                        agentStatistics.TraceStatistics.FilterCounts.Add(kvp.Key, kvp.Value);
                    }
                }
            }

        }
        catch (ThreadAbortException)
        {
            // STOP!
            throw;
        }
        catch (Exception ex)
        {
            AgentLogger.LogException(ex);
            // Swallow exceptions!
        }
    }

    /// <summary>
    /// Once DebugDataEnable has been seen, the real transmitter is never swapped back, even if the
    /// setting is later removed.
    /// </summary>
    private void CustomSettingsChanged(object sender, EventArgs e )
    {
        AgentLogger.LogDebug("Custom settings changed: " + Configuration.CustomSettings);

        if (Configuration.HasCustomSetting("DebugDataEnable"))
        {
            if (_debugDataTransmitter is not DebugDataTransmitter)
            {
                AgentLogger.LogDebug("Starting DebugData transmission");
                _debugDataTransmitter = new DebugDataTransmitter(_stopToken, AgentLogger, AgentSettingsStore, _elrolixApiClient);
            }
        }

        if (Configuration.HasCustomSetting("AutoStatsRefresh"))
        {
            // The null check stops a second refresh loop from starting when settings change
            // repeatedly.
            if (_statisticsRefreshThread == null)
            {
                AgentLogger.LogDebug("Starting automatic stats refresh thread");
                // The linked source ends the loop when the agent's stop token fires as well as on
                // explicit cancellation. It relies on Start having set _stopToken.
                _statisticsRefreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_stopToken);
                _statisticsRefreshThread = PeriodicStatisticRefresh(_statisticsRefreshCancellation.Token);
            }
        }
        else
        {
            if (_statisticsRefreshThread != null)
            {
                AgentLogger.LogDebug("Stopping automatic stats refresh thread");
                // Cancelling ends the loop through OperationCanceledException. Clearing both
                // fields lets a later AutoStatsRefresh start a fresh loop.
                _statisticsRefreshCancellation.Cancel();
                _statisticsRefreshCancellation.Dispose();
                _statisticsRefreshCancellation = null;
                _statisticsRefreshThread = null;
            }
        }
    }
    
    /// <summary>
    /// Stop only logs a message. The workers end through the cancellation token passed to Start.
    /// </summary>
    public void Stop()
    {
        AgentLogger.Log("Stopping Agent");
    }
}
