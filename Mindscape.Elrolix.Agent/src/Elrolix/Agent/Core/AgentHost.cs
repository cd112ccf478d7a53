/*
 * Builds and runs the agent: Start records the stop token and start time, logs the version and
 * configuration, resolves the shared services from the service provider, applies the current
 * custom settings and registers the agent. StartProcessingPipeline then refreshes application
 * settings, builds the trace pipeline, starts the relay worker, publishes the API and debug
 * contexts, and awaits the pipeline's run. Agent statistics are filled on demand through the
 * RefreshRequested event, or every few seconds while the AutoStatsRefresh custom setting is
 * present. Both statistics paths read the pipeline's trace manager and post processing workers, so
 * they depend on Start having built the pipeline first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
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
using Elrolix.Agent.Core.Services.Runtime;
using Elrolix.Agent.Core.Statistics;
using Elrolix.Agent.Core.Trace.PostProcess;
using Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Agent.Core.Transmitters;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Elrolix.Agent.Core;

public class AgentHost
{
    /// <summary>
    /// Tick period of the automatic statistics refresh, in milliseconds: 3000 gives one refresh
    /// every three seconds.
    /// </summary>
    private const int PeriodicStatsRefreshInterval = 3000;
    /// <summary>
    /// Holds the default token until Start assigns it; the refresh loop's cancellation source is
    /// linked to whatever value it has when the loop starts.
    /// </summary>
    protected CancellationToken _stopToken;
    private readonly ILogger<AgentHost> logger;
    private readonly AgentStatistics _agentStatistics;
    protected readonly IAgentLogger AgentLogger;
    protected readonly IAgentConfiguration Configuration;
    protected readonly ILocalProcessNameResolver LocalProcessNameResolver;
    /// <summary>
    /// Used as a service locator: most collaborators are resolved from it inside Start and the
    /// statistics methods rather than injected.
    /// </summary>
    protected readonly IServiceProvider Services;
    protected AgentSettingsStore AgentSettingsStore;
    protected ServerConfigurator ServerConfigurator;
    /// <summary>
    /// This and the next four fields stay null until Start (or StartProcessingPipeline, for the
    /// pipeline) assigns them.
    /// </summary>
    private IAgentManagementService _agentManagementService;
    private IApplicationSettingsManagementService _applicationSettingsManagementService;
    private IBlacklistFileWriter _blacklistFileWriter;
    private IDebugDataTransmitter _debugDataTransmitter;
    private AgentProcessingPipeline _pipeline;
    private readonly IAsyncCorrelationManager _asyncCorrelationManager;

    private readonly ProfiledApplicationMonitor profiledApplicationMonitor;

    private readonly ElrolixApiClient _elrolixApiClient;

    /// <summary>
    /// UTC time taken in Start and handed to the statistics reporter on every refresh.
    /// </summary>
    private DateTime _agentStartTime;
    private readonly InboundTraceQueue _inboundTraceQueue;
    private readonly RelayQueue _relayQueue;
    /// <summary>
    /// Holds the refresh loop's task rather than a thread; null means no loop is running. It is set
    /// and cleared together with the cancellation source below.
    /// </summary>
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
        ElrolixApiClient elrolixApiClient,
        IServiceProvider services)
    {
        this.logger = logger;
        Services = services;

        _agentStatistics = agentStatistics;
        // The handler reads the pipeline, which is only assigned in StartProcessingPipeline. A
        // refresh raised before Start has run fails inside the reporter's try block and is only
        // logged.
        _agentStatistics.RefreshRequested += PopulateAgentStatistics;

        AgentLogger = agentLogger;
        _inboundTraceQueue = inboundTraceQueue;
        _relayQueue = relayQueue;
        _asyncCorrelationManager = asyncCorrelationManager;
        this.profiledApplicationMonitor = profiledApplicationMonitor;
        _elrolixApiClient = elrolixApiClient;

        Configuration = configuration;
        LocalProcessNameResolver = localProcessNameResolver;
        
        // The handler can run as soon as the configuration raises the event, even before Start,
        // when _stopToken still has its default value.
        Configuration.CustomSettingsChanged += CustomSettingsChanged;
    }

    /// <summary>
    /// Builds the agent's services and starts the pipeline; the returned task is the pipeline's
    /// run, which ends when the token is cancelled or a stage fails.
    /// </summary>
    public async Task Start(CancellationToken cancellationToken)
    {
        // The token is kept so that later custom-settings handlers can tie the stats refresh to the
        // agent's lifetime.
        _stopToken = cancellationToken;
        _agentStartTime = DateTime.UtcNow;

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        logger.Log(LogLevel.Information, "Starting Agent (Version: {Version:l})", version);
        // "N0" adds group separators and no decimals, for example 10000000 becomes "10,000,000"
        // under an English culture.
        logger.Log(LogLevel.Information, "Timing frequency is {Frequency:l}", TimeUtils.GetFrequency().ToString("N0"));

        Configuration.LogConfiguration(AgentLogger);

        // The store and the services below are the singletons the endpoints and the pipeline share.
        AgentSettingsStore = Services.GetRequiredService<AgentSettingsStore>();
        // Only a non-empty configured key overwrites the store; a null or empty one leaves the
        // store's own default in place.
        if (!string.IsNullOrEmpty(Configuration.DefaultApiKey))
        {
            AgentSettingsStore.DefaultApiKey = Configuration.DefaultApiKey;
        }

        ServerConfigurator = Services.GetRequiredService<ServerConfigurator>();
        _blacklistFileWriter = Services.GetRequiredService<IBlacklistFileWriter>();
        _agentManagementService = Services.GetRequiredService<IAgentManagementService>();
        _applicationSettingsManagementService = Services.GetRequiredService<IApplicationSettingsManagementService>();
    
        // The transmitter takes no package until the DebugDataEnable custom setting enables it;
        // AgentManagementWorker runs its delivery.
        _debugDataTransmitter = Services.GetRequiredService<DebugDataTransmitter>();
        // The custom settings the agent started with; later changes raise CustomSettingsChanged.
        CustomSettingsChanged(this, EventArgs.Empty);

        // Runs synchronously, so any exception from registration escapes Start before the pipeline
        // is built.
        StartAgentRegistration(cancellationToken);

        logger.LogInformation("Starting Processing Pipeline");
        // Start completes only when the pipeline run does.
        await StartProcessingPipeline(cancellationToken);
    }

    /// <summary>
    /// By default the runtime environment registers the agent (only the Azure one does anything),
    /// and it runs before the pipeline starts.
    /// </summary>
    protected virtual void StartAgentRegistration(CancellationToken token)
    {
        Services.GetRequiredService<IAgentRuntimeEnvironment>().RegisterAgent();
    }

    private async Task StartProcessingPipeline(CancellationToken cancellationToken)
    {
        // Awaited before anything else, so the pipeline is not built until all application
        // settings have been updated, and a failure here ends Start before any worker runs.
        await _applicationSettingsManagementService.UpdateAll(cancellationToken);

        var dateProvider = DateProvider.Instance;

        // Created before the tagger because the tagger takes it; both come from virtual methods a
        // subclass can replace.
        var processConfigurationProvider = CreateProcessConfigurationProvider();

        var traceTagger = GetTraceTagger(dateProvider, processConfigurationProvider);

        // The factory builds every queue and worker, from the inbound trace queue through thread
        // detection, correlation, post processing, live blacklisting and sampling to the relay
        // queue.
        _pipeline = Services.GetRequiredService<AgentProcessingPipelineFactory>().Create(
            processConfigurationProvider,
            traceTagger,
            _blacklistFileWriter,
            _debugDataTransmitter,
            cancellationToken);

        // Built now but published only after the pipeline and relay worker are running.
        var messageProcessorContext = new MessageProcessorContext
        {
            AgentStatistics = _agentStatistics,
            AgentConfiguration = Configuration,
            AgentManagementService = _agentManagementService,
            ApplicationSettingsManagementService = _applicationSettingsManagementService,
            DebugDataTransmitter = _debugDataTransmitter
        };

        // The run is started but not awaited yet, so the relay worker and contexts are set up
        // while the pipeline processes; awaiting at the end lets a failed stage fault Start.
        var pipelineRun = _pipeline.RunAsync(cancellationToken);

        AgentLogger.Log("Starting Relay Worker thread");
        // The worker's task is discarded: it stops through the same token, but its failures do not
        // surface through Start.
        _ = new RelayWorker(_relayQueue, _elrolixApiClient, Configuration, logger).Execute(cancellationToken);

        // AgentManagementWorker starts the API message processor with this context.
        Services.GetRequiredService<ApiMessageContextSource>().SetContext(messageProcessorContext);

        // Must follow pipeline creation because the debug context reads the pipeline's trace and
        // correlation managers.
        StartDebugService(cancellationToken);

        AgentLogger.Log("Initialization completed, listening for data...");
        await pipelineRun;
    }

    /// <summary>
    /// AgentManagementWorker starts the debug service with this context where the runtime supports it.
    /// </summary>
    protected virtual void StartDebugService(CancellationToken cancellationToken)
    {
        // Reads _pipeline, so an override that calls the base before the pipeline exists would
        // fail with a null reference.
        Services.GetRequiredService<AgentDebugContextSource>().SetContext(new AgentDebugContext(_pipeline.TraceManager, _pipeline.AsyncCorrelationManager));
    }

    protected virtual void StopDebugService()
    {
    }

    /// <summary>
    /// Default delegates to the runtime environment; override to supply a different tagger.
    /// </summary>
    protected virtual ITraceTagger GetTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
    {
        return Services.GetRequiredService<IAgentRuntimeEnvironment>().CreateTraceTagger(dateProvider, processConfigurationProvider);
    }

    /// <summary>
    /// Default delegates to the runtime environment; its result feeds both the tagger and the
    /// pipeline factory.
    /// </summary>
    protected virtual IProcessConfigurationProvider CreateProcessConfigurationProvider()
    {
        return Services.GetRequiredService<IAgentRuntimeEnvironment>().CreateProcessConfigurationProvider();
    }

    /// <summary>
    /// Runs until the token is cancelled, by removing AutoStatsRefresh or by the agent's stop
    /// token. Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which is
    /// caught so the task ends quietly.
    /// </summary>
    private async Task PeriodicStatisticRefresh(CancellationToken token)
    {
        var ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(PeriodicStatsRefreshInterval));
        try
        {
            while (await ticker.WaitForNextTickAsync(token))
            {
                // The statistics object is passed as the sender so the type check in
                // PopulateAgentStatistics accepts it.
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
        // Any other sender, including null, makes the refresh a no-op.
        if (sender is not AgentStatistics agentStatistics) return;
        // The reporter is resolved on every refresh and fills the general statistics before the
        // per-process ones below.
        Services.GetRequiredService<AgentStatisticsReporter>().Populate(agentStatistics, _pipeline, _agentStartTime, _debugDataTransmitter);
        PopulateProcessStatistics(agentStatistics);
    }

    private void PopulateProcessStatistics(AgentStatistics agentStatistics)
    {
        try
        {
            // Current counts are zeroed because they are rebuilt from the live traces below; the
            // high watermarks are kept across refreshes.
            foreach (var s in agentStatistics.ProcessStatistics)
            {
                s.ActiveBuilders = 0;
                s.ActiveThreadCount = 0;
                s.TotalThreadCount = 0;
            }

            // ToList takes a snapshot of the active traces, so the loop walks a fixed list.
            var traces = _pipeline.TraceManager.ActiveTraces.ToList();
            foreach (var kvp in traces)
            {
                // SingleOrDefault throws if two entries share a process id; that lands in the
                // outer catch and ends this refresh.
                var processStats = agentStatistics.ProcessStatistics.SingleOrDefault(s => s.ProcessId == kvp.Value?.ProcessId);
                if (processStats is null)
                {
                    processStats = new ProcessStatistics(kvp.Value.ProcessId);
                    agentStatistics.ProcessStatistics.Add(processStats);
                }

                // Each active trace counts as one builder. For example, a process with two traces
                // holding 3 threads (1 finalized) and 2 threads ends with 2 builders, 4 active
                // threads and 5 total; each watermark is raised after every trace.
                processStats.ActiveBuilders++;
                processStats.ActiveBuilders_HighWatermark = Math.Max(processStats.ActiveBuilders_HighWatermark, processStats.ActiveBuilders);
                processStats.ActiveThreadCount += kvp.Value.Threads.Where(t => t is not null).Where(t => t.Finalized is false).Count();
                processStats.ActiveThreadCount_HighWatermark = Math.Max(processStats.ActiveThreadCount_HighWatermark, processStats.ActiveThreadCount);
                processStats.TotalThreadCount += kvp.Value.Threads.Where(t => t is not null).Count();
                processStats.TotalThreadCount_HighWatermark = Math.Max(processStats.TotalThreadCount_HighWatermark, processStats.TotalThreadCount);

                // These counters are per process, so they are rebuilt once for every trace of that
                // process. The three caught exception types skip only the current trace's
                // counters, and the loop goes on with the next trace.
                try
                {
                    if (_pipeline.TraceManager.CommandCounters.ContainsKey(kvp.Value.ProcessId))
                    {
                        var commandCounts = new Dictionary<string, int>();
                        foreach (var ccKvp in _pipeline.TraceManager.CommandCounters[kvp.Value.ProcessId].ToList())
                        {
                            // Add throws ArgumentException if two keys share the same string form;
                            // the inner catch then leaves CommandCounts as it was.
                            commandCounts.Add(ccKvp.Key.ToString(), ccKvp.Value);
                        }

                        var sortedCommands = commandCounts.ToList();
                        // Comparing kvp2 to kvp1 sorts by descending count: {A:3, B:7} becomes B,
                        // A.
                        sortedCommands.Sort((kvp1, kvp2) => kvp2.Value.CompareTo(kvp1.Value));
                        processStats.CommandCounts = sortedCommands.ToDictionary(ccKvp => ccKvp.Key, ccKvp => ccKvp.Value);
                    }

                    if (_pipeline.TraceManager.FunctionCounters.ContainsKey(kvp.Value.ProcessId))
                    {
                        var counts = new Dictionary<string, int>();

                        // The method cache is optional; without it every function is labelled by
                        // id only.
                        var methodCache = _pipeline.TraceManager.MethodCaches.ContainsKey(kvp.Value.ProcessId)
                                                ? _pipeline.TraceManager.MethodCaches[kvp.Value.ProcessId].MethodCache
                                                : null;

                        foreach (var fcKvp in _pipeline.TraceManager.FunctionCounters[kvp.Value.ProcessId].ToList())
                        {
                            var methodInfo = methodCache != null ? methodCache.GetById(fcKvp.Key) : null;
                            // The id is kept in both forms, for example "Unknown method (#42)".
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

            // Filter counts are rebuilt from scratch: the trace manager's counts first, then each
            // worker's added per key. For example, manager {X:2} and worker {X:1, Y:4} give {X:3,
            // Y:4}.
            foreach (var kvp in _pipeline.TraceManager.FilterCounts)
            {
                agentStatistics.TraceStatistics.FilterCounts.Add(kvp.Key, kvp.Value);    
            }

            foreach (PostProcessingWorker worker in _pipeline.PostProcessingWorkers)
            {
                // Null worker slots are skipped.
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
            // Any other failure is logged and kept from reaching PopulateAgentStatistics' caller.
            AgentLogger.LogException(ex);
            // Swallow exceptions!
        }
    }

    /// <summary>
    /// Once DebugDataEnable has been seen, debug data transmission stays enabled, even if the
    /// setting is later removed.
    /// </summary>
    private void CustomSettingsChanged(object sender, EventArgs e )
    {
        // Logged on every change, whether or not a known setting is present.
        AgentLogger.LogDebug("Custom settings changed: " + Configuration.CustomSettings);

        // Enable is called again on every change while the setting is present.
        if (Configuration.HasCustomSetting("DebugDataEnable"))
        {
            AgentLogger.LogDebug("Starting DebugData transmission");
            Services.GetRequiredService<DebugDataTransmitter>().Enable();
        }

        if (Configuration.HasCustomSetting("AutoStatsRefresh"))
        {
            // At most one loop runs; further change events with the setting still present do
            // nothing.
            if (_statisticsRefreshThread == null)
            {
                AgentLogger.LogDebug("Starting automatic stats refresh thread");
                // Linked so that either removing the setting or the agent's stop token ends the
                // loop.
                _statisticsRefreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(_stopToken);
                _statisticsRefreshThread = PeriodicStatisticRefresh(_statisticsRefreshCancellation.Token);
            }
        }
        else
        {
            if (_statisticsRefreshThread != null)
            {
                AgentLogger.LogDebug("Stopping automatic stats refresh thread");
                // Cancelling ends the loop's pending wait. Clearing both fields lets a later
                // change that brings the setting back start a fresh loop.
                _statisticsRefreshCancellation.Cancel();
                _statisticsRefreshCancellation.Dispose();
                _statisticsRefreshCancellation = null;
                _statisticsRefreshThread = null;
            }
        }
    }
    
    /// <summary>
    /// Shutdown of the pipeline, relay worker and refresh loop is driven by the token given to
    /// Start; this method only logs.
    /// </summary>
    public void Stop()
    {
        AgentLogger.Log("Stopping Agent");
    }
}
