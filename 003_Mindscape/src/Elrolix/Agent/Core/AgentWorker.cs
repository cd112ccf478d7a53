using System.Threading;
using System.Threading.Tasks;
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

        public AgentWorker(ILogger<AgentWorker> logger, IAgentConfiguration agentConfiguration)
        {
            Logger = logger;
            AgentConfiguration = agentConfiguration;
        }

        /// <summary>
        /// Start is expected to return; the agent then runs on its own threads and this task
        /// completes at once.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _agentHost = BuildAgentHost(stoppingToken);
            _agentHost.Start();

            return Task.CompletedTask;
        }

        protected virtual AgentHost BuildAgentHost(CancellationToken stoppingToken)
        {
            var logger = GetLogger(AgentConfiguration, Logger);
            var host = new AgentHost(logger, AgentConfiguration, stoppingToken);

            return host;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // If StopAsync runs before ExecuteAsync has built the host, _agentHost is still null
            // here.
            _agentHost.Stop();

            return Task.CompletedTask;
        }

        protected static IAgentLogger GetLogger(IAgentConfiguration configuration, ILogger<AgentWorker> logger)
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
