/*
 * Azure variant of the agent configuration: it reads settings like its base and, while logging
 * them, also logs the instance ACU and caps FileReceiverMaximumFileAge.
 */
using System;
using System.Collections.Specialized;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common
{
    public class AzureConfiguration : AgentConfiguration
    {
        public AzureConfiguration(NameValueCollection appSettings, string? elrolixClientApiKey = null) : base(appSettings, elrolixClientApiKey)
        {
        }

        public override void LogConfiguration(ILogger logger)
        {
            base.LogConfiguration(logger);
            var instanceACU = AzureConfigurationHelper.DetermineInstanceACU();
            logger.LogDebug($"InstanceACU: {instanceACU}");
            // This is a side effect of logging: 1440 becomes 30, while 10 stays 10.
            FileReceiverMaximumFileAge = Math.Min(FileReceiverMaximumFileAge, 30); // max archive 30 mins for Azure
        }
    }
}
