/*
 * Produces default agent settings for Azure. Log, settings, blacklist and command-stream paths are
 * placed under the Azure home directory. Errors are logged to Elrolix and traces are transmitted
 * by file. Thread and trace-builder limits are sized by the instance's ACU value.
 */
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Model;
using System.Collections.Specialized;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Configuration.Overrides
{
    public class AzureOverride
    {
        public static NameValueCollection GetSettings()
        {
            var appData = new NameValueCollection();

            var homeDirectory = AzureConfigurationHelper.GetHomeDirectory();

            appData["LogDirectoryPath"] = Path.Combine(homeDirectory, "LogFiles", "Elrolix", "AgentLogs");
            appData["SettingsDirectoryPath"] = Path.Combine(homeDirectory, "Elrolix", "AgentSettings");
            appData["BlacklistDirectoryPath"] = Path.Combine(homeDirectory, "Elrolix", "Blacklist");
            appData["ProfilerCommandStreamFilePath"] = Path.Combine(homeDirectory, "Elrolix", "CommandStream");
            appData["LogErrorsToElrolix"] = "true";
            // Stored as the enum member's name, "File", as text.
            appData["NetworkTransmissionMode"] = NetworkTransmissionMode.File.ToString();

            // Thresholds are inclusive: 100 selects the first tier, 101 to 210 the second, and 211
            // to 420 the third.
            var acu = AzureConfigurationHelper.DetermineInstanceACU();

            if (acu <= 100)
            {
                appData["PostProcessingThreads"] = "1";
                appData["ThreadProcessingThreads"] = "1";
                appData["MaximumActiveTraceBuilders"] = "6";
            }
            else if (acu <= 210)
            {
                appData["PostProcessingThreads"] = "1";
                appData["ThreadProcessingThreads"] = "1";
                appData["MaximumActiveTraceBuilders"] = "20";
            }
            else if (acu <= 420)
            {
                appData["PostProcessingThreads"] = "2";
                appData["ThreadProcessingThreads"] = "2";
                appData["MaximumActiveTraceBuilders"] = "50";
            }

            // When the ACU exceeds 420, none of the three tuning keys is set here, so their values
            // must come from other sources.
            return appData;
        }
    }
}
