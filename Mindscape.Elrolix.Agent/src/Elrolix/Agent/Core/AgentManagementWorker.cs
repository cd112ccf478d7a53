using Elrolix.Agent.Core.Services;
using Elrolix.Agent.Core.Services.DebugModules;
using Elrolix.Agent.Core.Services.Runtime;
using Elrolix.Agent.Core.Statistics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Services.DebugModules;
using Mindscape.Elrolix.Agent.Services.Messaging;
using static Mindscape.Elrolix.Agent.Services.DebugModules.ThreadCorrelationDebugModules;

namespace Elrolix.Agent.Core;

/// <summary>
/// Runs the agent's remote-management loops: the API message processor and the debug HTTP service
/// once AgentHost has published their contexts, the application settings refresh and the debug
/// data transmission. Each loop polls or waits at the configured pace until the agent stops.
/// </summary>
public sealed class AgentManagementWorker(
    ApiMessageContextSource messageContextSource,
    AgentDebugContextSource debugContextSource,
    IApplicationSettingsManagementService applicationSettingsManagementService,
    DebugDataTransmitter debugDataTransmitter,
    IAgentSettingsStore agentSettingsStore,
    IAgentConfiguration configuration,
    IAgentRuntimeEnvironment runtimeEnvironment,
    AgentStatistics agentStatistics,
    ILogger<ApiMessageProcessor> messageProcessorLogger,
    ILogger<AgentManagementWorker> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        debugDataTransmitter.Initialize(agentSettingsStore);

        return Task.WhenAll(
            Run("API message processor", RunApiMessageProcessor, stoppingToken),
            // AgentHost fetches the settings once at its start; this refreshes them every poll interval.
            Run("Application settings refresh", token => applicationSettingsManagementService.RunAsync(configuration.PollForMessagesInterval, token), stoppingToken),
            Run("Debug data transmission", debugDataTransmitter.RunAsync, stoppingToken),
            Run("Debug service", RunDebugService, stoppingToken));
    }

    /// <summary>
    /// A loop that fails is logged and ends on its own; the others carry on.
    /// </summary>
    private async Task Run(string name, Func<CancellationToken, Task> loop, CancellationToken token)
    {
        try
        {
            await loop(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // the agent is stopping
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{ManagementLoop} stopped with an error", name);
        }
    }

    private async Task RunApiMessageProcessor(CancellationToken token)
    {
        var context = await messageContextSource.WaitForContextAsync(token);

        logger.LogInformation("Starting API Message processor");
        await new ApiMessageProcessor(context, messageProcessorLogger).Execute(token);
    }

    private async Task RunDebugService(CancellationToken token)
    {
        if (!runtimeEnvironment.SupportsDebugService)
        {
            return;
        }

        var context = await debugContextSource.WaitForContextAsync(token);
        // The modules that need the agent's services; the others are found by the service itself.
        var modules = new List<IDebugModule>
        {
            new DumpStatistics(agentStatistics),
            new DumpExecutionFlow(Path.Combine(configuration.LogDirectoryPath, "CorrelationDumps")),
            new EnableDebugDataFlag(debugDataTransmitter),
            new DisableDebugDataFlag(debugDataTransmitter)
        };

        using var debugService = new DebugService(configuration.DebugEndpoint, modules, token);
        debugService.Start(new DebugContext
        {
            TraceManager = context.TraceManager,
            AsyncCorrelationManager = context.AsyncCorrelationManager
        });

        logger.LogInformation("Debug service listening on {DebugEndpoint}", configuration.DebugEndpoint);
        await Task.Delay(Timeout.Infinite, token);
    }
}
