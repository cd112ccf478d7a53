/*
 * Specialises the agent host for Azure App Service. It passes every dependency to AgentHost
 * unchanged and overrides the hooks for registration, process configuration and trace tagging.
 * Registration and process configuration are both built over the base class's AgentSettingsStore
 * property. The trace tagger combines system information from the process configuration provider
 * with App Service metadata. A private helper can stop the host when a WebJob shutdown file is
 * created.
 */
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Services.Configuration.LocalProcess;
using Elrolix.Agent.Core.Statistics;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Agent.Core.Services.Configuration;
using Elrolix.Agent.Core.Transmitters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mindscape.Elrolix.Agent.Common;
using Elrolix.Common.Primitive.DateProvider;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Elrolix.Agent.Core.Model;
using Mindscape.Elrolix.Agent.Common.Logging;
using Elrolix.Agent.Common.ProfilerConfiguration;
using Elrolix.Agent.Core.ProcessDetection;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Elrolix.Agent.Core
{
    public class AzureAgentHost : AgentHost
    {
        private readonly ILogger _logger;

        public AzureAgentHost(
            ILogger<AzureAgentHost> logger,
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
            : base(
            logger, agentLogger, inboundTraceQueue, configuration, localProcessNameResolver, agentStatistics,
            relayQueue, asyncCorrelationManager, profiledApplicationMonitor, elrolixApiClient, services)
        {
            _logger = logger;
            // Each App Service environment variable is read once, during construction;
            // AddCustomDataFromEnvironment passes over any that are unset or empty.
            AddCustomDataFromEnvironment("WEBSITE_SITE_NAME");
            AddCustomDataFromEnvironment("WEBSITE_OWNER_NAME");
            AddCustomDataFromEnvironment("WEBSITE_SKU");
            AddCustomDataFromEnvironment("WEBSITE_INSTANCE_ID");
            AddCustomDataFromEnvironment("WEBSITE_HOSTNAME");
            AddCustomDataFromEnvironment("WEBSITE_COMPUTE_MODE");
            AddCustomDataFromEnvironment("WEBSITE_SLOT_NAME");
            AddCustomDataFromEnvironment("SITE_BITNESS");
        }

        protected override void StartAgentRegistration(CancellationToken token)
        {
            // Registration runs synchronously on the calling thread, and the token is not passed
            // to the service.
            var registrationService = new AzureRegistrationService(AgentSettingsStore, _logger);
            registrationService.Register();
        }

        protected override void StartDebugService(CancellationToken token)
        {
        }

        protected override void StopDebugService()
        {
        }

        protected override IProcessConfigurationProvider CreateProcessConfigurationProvider()
        {
            // Built over the same AgentSettingsStore property that the registration service
            // receives.
            var processConfiguration = new AzureProcessConfiguration(AgentSettingsStore);
            return processConfiguration;
        }

        private void AddCustomDataFromEnvironment(string environmentVariable)
        {
            var tagValue = Environment.GetEnvironmentVariable(environmentVariable);
            if (!string.IsNullOrEmpty(tagValue))
            {
            }
        }

        private void StartWatchingForShutdown()
        {
            // The variable holds the full path of the shutdown file; when it is unset or blank, no
            // watcher is created.
            string shutdownFile = Environment.GetEnvironmentVariable("WEBJOBS_SHUTDOWN_FILE");
            if (!string.IsNullOrWhiteSpace(shutdownFile))
            {
                // FileSystemWatcher needs a directory and a file-name filter, so the path is split
                // into both parts.
                var directory = Path.GetDirectoryName(shutdownFile);
                var filter = Path.GetFileName(shutdownFile);
                var watcher = new FileSystemWatcher
                {
                    Path = directory!,
                    Filter = filter
                };
                // Only creation raises this event, so a shutdown file that exists before watching
                // starts does not stop the host.
                watcher.Created += (sender, args) =>
                {
                    AgentLogger.Log("Shutting down due to detection of WebJob shutdown file.");
                    Stop();
                };
                // Events start only once this is set, after the handler above is attached.
                watcher.EnableRaisingEvents = true;
            }
        }

        protected override ITraceTagger GetTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
        {
            AgentLogger.LogDebug("Setting up tags from environment variables and system info");
            var traceTagger = new TraceTagger(dateProvider, _logger, 30 * 60);
            var appServiceMetadata = new AzureAppServiceMetadataService();
            // The system source is added first and the App Service metadata source second, each
            // built before the tagger is returned.
            traceTagger.AddTagPairSource(new SystemTagPairSource(processConfigurationProvider));
            traceTagger.AddTagPairSource(appServiceMetadata.GetInfo());
            return traceTagger;
        }
    }
}
