/*
 * Reads the API key from the process environment and stores it as the settings store's default
 * key. The plain variable name is tried first, then the same name with an APPSETTING_ prefix. When
 * both are empty, it logs how to set the key and leaves the default unchanged.
 */
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Services;

    public class AzureRegistrationService
    {
        private const string ApiKeyAppSettingName = "Elrolix_ApiKey";
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly ILogger _logger;

        public AzureRegistrationService(IAgentSettingsStore agentSettingsStore, ILogger logger)
        {
            _agentSettingsStore = agentSettingsStore;
            _logger = logger;
        }

        public void Register()
        {
            var apiKey = DiscoverSetting(ApiKeyAppSettingName);

            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.Log(
                    $"No API key configured. Please add an App service Application setting named 'Elrolix_ApiKey' with your API key.");
                return;
            }

            _agentSettingsStore.DefaultApiKey = apiKey;

            _logger.Log($"Azure application settings loaded.");
        }

        private string DiscoverSetting(string setting)
        {
            // An empty plain variable counts as unset, so the prefixed name is tried next. The
            // result may be null or empty, and Register treats both cases the same way.
            var settingValue = Environment.GetEnvironmentVariable(setting);

            if (string.IsNullOrEmpty(settingValue))
            {
                settingValue = Environment.GetEnvironmentVariable("APPSETTING_" + setting);
            }

            return settingValue;
        }
    }
