/*
 * An IIS 7.5 variant of the IIS 7 provider that replaces the warm-up requests with setting the
 * pool's startMode to AlwaysRunning.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Microsoft.Web.Administration;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    public class IISSevenFiveConfigurationProvider : IISSevenConfigurationProvider
    {
        public IISSevenFiveConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, Version agentVersion) : base(logger, agentSettingsStore, agentConfiguration, agentVersion)
        {
        }

        protected override bool ConfigureAdditionalPrerequisites(ServerManager localServer, ApplicationPool applicationPool)
        {
            // Make sure the app pool is always running.
            var startMode = applicationPool.GetAttributeValue("startMode");
            // Both "1" and "AlwaysRunning" count as already set. A missing value or any other
            // value is overwritten, and true is returned; EnsurePrerequisitesConfigured then
            // commits the change and GetRootKey polls for the registry key.
            if (startMode == null || (startMode.ToString() != "1" && startMode.ToString() != "AlwaysRunning"))
            {
                Logger.LogDebug("Setting startMode=AlwaysRunning for apppool " + applicationPool.Name);
                applicationPool.SetAttributeValue("startMode", "AlwaysRunning");
                return true;
            }
            return false;
        }
    }
}
