/*
 * Produces default settings for Azure: log, settings, blacklist and command stream paths under the
 * Azure home directory, error logging, UDP transmission and a multicast address. Thread and
 * trace-builder limits are scaled by the instance ACU figure.
 */
using Mindscape.Elrolix.Agent.Common.Model;
using System.Collections.Specialized;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Configuration.Overrides;

public static class AzureOverride
{
    public static NameValueCollection GetSettings()
    {
        NameValueCollection settings = new NameValueCollection();
        string homeDirectory = AzureConfigurationHelper.GetHomeDirectory();

        settings["LogDirectoryPath"] = Path.Combine(homeDirectory, "LogFiles", "Elrolix", "AgentLogs");
        settings["SettingsDirectoryPath"] = Path.Combine(homeDirectory, "Elrolix", "AgentSettings");
        settings["BlacklistDirectoryPath"] = Path.Combine(homeDirectory, "Elrolix", "Blacklist");
        settings["ProfilerCommandStreamFilePath"] = Path.Combine(homeDirectory, "Elrolix", "CommandStream");

        settings["LogErrorsToElrolix"] = "true";
        settings["NetworkTransmissionMode"] = NetworkTransmissionMode.Udp.ToString();
        settings["TraceUdpMulticastAddress"] = "239.100.15.215";

        int instanceAcu = AzureConfigurationHelper.DetermineInstanceACU();

        // The tiers are: up to 100 gives 1 and 1 threads with 6 builders, up to 210 gives 1, 1 and
        // 20, and up to 420 gives 2, 2 and 50. For example, 160 lands in the second tier. Above
        // 420 none of these three keys is set, so they come only from other sources.
        if (instanceAcu <= 100)
        {
            settings["PostProcessingThreads"] = "1";
            settings["ThreadProcessingThreads"] = "1";
            settings["MaximumActiveTraceBuilders"] = "6";
        }
        else if (instanceAcu <= 210)
        {
            settings["PostProcessingThreads"] = "1";
            settings["ThreadProcessingThreads"] = "1";
            settings["MaximumActiveTraceBuilders"] = "20";
        }
        else if (instanceAcu <= 420)
        {
            settings["PostProcessingThreads"] = "2";
            settings["ThreadProcessingThreads"] = "2";
            settings["MaximumActiveTraceBuilders"] = "50";
        }

        return settings;
    }
}
