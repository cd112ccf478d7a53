/*
 * Runtime environment that reports no debug service support, registers the agent through
 * AzureRegistrationService and reads process configuration through AzureProcessConfiguration. Its
 * trace tagger combines system tags with the result of the App Service metadata service, and both
 * are added as sources when the tagger is created.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace;
using Elrolix.Common.Primitive.DateProvider;

namespace Elrolix.Agent.Core.Services.Runtime
{
    public sealed class AzureAgentRuntimeEnvironment : IAgentRuntimeEnvironment
    {
        private readonly ILogger logger;
        private readonly IAgentSettingsStore settingsStore;

        public AzureAgentRuntimeEnvironment(ILogger logger, IAgentSettingsStore settingsStore)
        {
            this.logger = logger;
            this.settingsStore = settingsStore;
        }

        public bool SupportsDebugService => false;

        public void RegisterAgent()
        {
            // Each call builds a fresh registration service from the stored settings and the
            // logger.
            var registration = new AzureRegistrationService(settingsStore, logger);
            registration.Register();
        }

        public IProcessConfigurationProvider CreateProcessConfigurationProvider()
        {
            return new AzureProcessConfiguration(settingsStore);
        }

        public ITraceTagger CreateTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider)
        {
            logger.LogDebug("Setting up tags from environment variables and system info");

            // Uses the same tagger arguments as the standard environment, 1800 included.
            var tagger = new TraceTagger(dateProvider, logger, 1800);
            var azureService = new AzureAppServiceMetadataService();

            tagger.AddTagPairSource(new SystemTagPairSource(processConfigurationProvider));
            // GetInfo is called once here, so the tagger receives its result rather than the
            // metadata service itself.
            tagger.AddTagPairSource(azureService.GetInfo());

            return tagger;
        }
    }
}
