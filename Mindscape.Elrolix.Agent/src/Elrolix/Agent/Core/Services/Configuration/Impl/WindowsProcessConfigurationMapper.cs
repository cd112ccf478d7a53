/*
 * Maps each stored Windows configuration to a running process whose name equals its identifier
 * exactly, using one process snapshot per call. Returns null when no Windows configuration is
 * stored.
 */
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Diagnostics;

namespace Elrolix.Agent.Core.Services.Configuration.Impl;

public class WindowsProcessConfigurationMapper : ITypeAwareProcessConfigurationMapper
{
    public IDictionary<int, IProcessConfiguration>? MapToIdentifiedProcesses(IAgentSettingsStore settingsStore)
    {
        var configs = settingsStore.GetConfigurations(SupportedProcessType);
        if (configs.Length == 0)
        {
            return null;
        }
        else
        {
            var configuredProcesses = new Dictionary<int, IProcessConfiguration>();

            var processes = Process.GetProcesses();
            foreach (var processConfiguration in configs)
            {
                try
                {
                    // Only the first process in the snapshot with a matching name is mapped, even
                    // if several instances are running.
                    var matchingProcess = processes.FirstOrDefault(x => x.ProcessName == processConfiguration.Identifier);
                    var matchingProcessId = matchingProcess?.Id;
                    if (matchingProcessId is null or 0)
                    {
                        continue;
                    }
                    // If two configurations match the same process, the second Add throws and the
                    // catch below skips it, so the earlier configuration keeps the id.
                    configuredProcesses.Add(matchingProcessId.Value, processConfiguration);
                }
                catch (Exception)
                {
                    // We'll just ignore it then
                }
            }

            return configuredProcesses;
        }
    }

    public ProcessType SupportedProcessType => ProcessType.Windows;
}
