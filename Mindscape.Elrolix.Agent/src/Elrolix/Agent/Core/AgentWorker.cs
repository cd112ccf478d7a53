using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Logging;

namespace Elrolix.Agent.Core
{
    public class AgentWorker : BackgroundService
    {
        private AgentHost _agentHost;

        protected readonly ILogger<AgentWorker> Logger;
        protected readonly IAgentConfiguration AgentConfiguration;
        protected readonly IServiceProvider Services;

        public AgentWorker(ILogger<AgentWorker> logger, IAgentConfiguration agentConfiguration, IServiceProvider services)
        {
            Logger = logger;
            AgentConfiguration = agentConfiguration;
            Services = services;
        }

        /// <summary>
        /// The task is the agent's run: it ends when the stopping token is cancelled, or faults
        /// when a pipeline stage fails.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _agentHost = BuildAgentHost(stoppingToken);
            return _agentHost.Start(stoppingToken);
        }

        protected virtual AgentHost BuildAgentHost(CancellationToken stoppingToken)
        {
            var logger = GetLogger(AgentConfiguration, Logger);
            // The host's other services come from the container.
            var host = ActivatorUtilities.CreateInstance<AgentHost>(Services, logger);

            return host;
        }

        /// <summary>
        /// The base call cancels the stopping token, which ends the agent's workers, and waits for
        /// the run to end.
        /// </summary>
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // The host is still null if StopAsync runs before ExecuteAsync has built it.
            _agentHost?.Stop();

            return base.StopAsync(cancellationToken);
        }

        protected internal static IAgentLogger GetLogger(IAgentConfiguration configuration, ILogger<AgentWorker> logger)
        {
            // An API key is passed only when error reporting is enabled; null leaves reporting
            // off.
            var apiKey = configuration.LogErrorsToElrolix ? configuration.ElrolixClientApiKey : null;
            IAgentLogger agentLogger = new WrapperLogger<AgentWorker>(logger, configuration.LogLevel, apiKey);

            // Keeps the logger's level in step with later configuration changes.
            configuration.LogLevelChanged += (sender, args) => { agentLogger.LogLevel = configuration.LogLevel; };

            return agentLogger;
        }
    }
}
