/*
 * Builds the agent configuration in a fixed order. Azure defaults are added first when running in
 * Azure. Environment variables prefixed "Elrolix_" come next, with the prefix stripped, and
 * override those defaults. The explicit API key is applied last, when one is given.
 */
using Mindscape.Elrolix.Agent.Common.Configuration.Impl;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public class ConfigurationFactory
    {
        public static IAgentConfiguration GetAgentConfiguration(string elrolixClientApiKey = null)
        {
            var envProvider = new EnvironmentWrapper();
            var builder = new AgentConfigurationBuilder(envProvider);

            if (AzureConfigurationHelper.InAzure)
            {
                builder = builder.AddAzure();
            }

            builder = builder
                .AddEnvironmentVariables("Elrolix_")
                .AddApiKey(elrolixClientApiKey);

            return builder.Build();
        }
    }
}
