/*
 * Builds the agent configuration for the current process in three layers: Azure defaults when
 * running in Azure, then environment variables with the Elrolix_ prefix stripped, then the client
 * API key if one is given.
 */
#nullable disable
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Configuration.Impl;
using Mindscape.Elrolix.Agent.Common.Configuration.Overrides;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public static class ConfigurationFactory
    {
        public static IAgentConfiguration GetAgentConfiguration(string elrolixClientApiKey = null)
        {
            AgentConfigurationBuilder builder = new AgentConfigurationBuilder(new EnvironmentWrapper());

            // Azure defaults go in first so that Elrolix_ environment variables override them.
            if (AzureConfigurationHelper.InAzure)
            {
                builder = builder.AddAzure();
            }

            builder = builder
                .AddEnvironmentVariables("Elrolix_")
                .AddApiKey(elrolixClientApiKey);

            var configuration = builder.Build();

            return configuration;
        }
    }
}
