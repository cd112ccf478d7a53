/*
 * Resolves a configuration for a process ID by taking the API key tied to that process, or else
 * the store's default key. A stored configuration for the key is returned when one exists;
 * otherwise a minimal one is built with that key and the process's type.
 */
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Services;

public class ProcessConfigurationService(IAgentSettingsStore agentSettingsStore) : ProcessConfigurationProviderBase(agentSettingsStore)
{
    public override IProcessConfiguration GetConfigurationForProcess(int processId)
    {
        var apiKey = GetApiKeyByProcessId(processId);

        if (!string.IsNullOrEmpty(apiKey))
        {
            var processConfiguration = AgentSettingsStore.GetConfigurationByApiKey(apiKey);

            if (processConfiguration != null)
            {
                return processConfiguration;
            }
                
            // No stored entry exists for this process's key, so a configuration is built from the
            // key and process type.
            return new ProcessConfiguration
           {
               ApiKey = apiKey,
               ProcessType = GetProcessTypeById(processId)
           };
        }

        apiKey = AgentSettingsStore.DefaultApiKey;

        if (string.IsNullOrEmpty(apiKey))
        {
            // With neither a process key nor a default key, callers receive null rather than a
            // configuration.
            return null;
        }

        var defaultConfiguration = AgentSettingsStore.GetConfigurationByApiKey(apiKey);

        defaultConfiguration ??= new ProcessConfiguration
        {
            ApiKey = apiKey,
            ProcessType = GetProcessTypeById(processId)
        };

        return defaultConfiguration;
    }
}
