/*
 * Runtime environment that supports the debug service, needs no registration step and reads
 * process configuration through ProcessConfigurationService. Its trace tagger draws tags from
 * system information and from the injected Azure and AWS instance metadata services, which are
 * added directly as tag sources. Creating the tagger also starts loading both metadata services in
 * the background, and the tagger is returned without waiting for that to finish.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace;
using Elrolix.Common.Primitive.DateProvider;

namespace Elrolix.Agent.Core.Services.Runtime
{
    public sealed class StandardAgentRuntimeEnvironment : IAgentRuntimeEnvironment
    {
        private readonly ILogger logger;
        private readonly IAgentSettingsStore settingsStore;
        private readonly AzureInstanceMetadataService azureMetadataService;
        private readonly AWSInstanceMetadataService awsMetadataService;

        public StandardAgentRuntimeEnvironment(
            ILogger logger,
            IAgentSettingsStore settingsStore,
            AzureInstanceMetadataService azureMetadataService,
            AWSInstanceMetadataService awsMetadataService)
        {
            this.logger = logger;
            this.settingsStore = settingsStore;
            this.azureMetadataService = azureMetadataService;
            this.awsMetadataService = awsMetadataService;
        }

        public bool SupportsDebugService => true;

        /// <summary>
        /// Registration does nothing in this environment.
        /// </summary>
        public void RegisterAgent()
        {
        }

        public IProcessConfigurationProvider CreateProcessConfigurationProvider()
        {
            return new ProcessConfigurationService(settingsStore);
        }

        public ITraceTagger CreateTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
        {
            logger.LogDebug("Setting up tags from system info, Azure Metadata API, and AWS Metadata API");

            var tagger = new TraceTagger(dateProvider, logger, 1800);

            // These are fire-and-forget loads on the thread pool. The discarded tasks are never
            // awaited, so failures have to be handled inside PreloadInstanceMetadata.
            _ = System.Threading.Tasks.Task.Run(() => this.PreloadInstanceMetadata(awsMetadataService));
            _ = System.Threading.Tasks.Task.Run(() => this.PreloadInstanceMetadata(azureMetadataService));

            tagger.AddTagPairSource(new SystemTagPairSource(processConfigurationProvider));
            // The service objects themselves are added as sources, unlike the GetInfo result used
            // by the Azure environment.
            tagger.AddTagPairSource(azureMetadataService);
            tagger.AddTagPairSource(awsMetadataService);

            return tagger;
        }

        /// <summary>
        /// Any exception from LoadInfo is swallowed and only the service's type name is logged at
        /// debug level, so an unreachable metadata service does not fault the background task.
        /// </summary>
        private void PreloadInstanceMetadata(IInstanceMetadataService service)
        {
            try
            {
                service.LoadInfo();
            }
            catch
            {
                logger.LogDebug("Unable to connect to " + service.GetType().Name);
            }
        }
    }
}
