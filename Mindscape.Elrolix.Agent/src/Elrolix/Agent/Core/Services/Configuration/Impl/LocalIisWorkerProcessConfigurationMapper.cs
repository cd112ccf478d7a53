/*
 * Maps stored IIS configurations to the worker processes of the application pools they name,
 * reading the local IIS setup through ServerManager. Returns null when no IIS configuration is
 * stored. Otherwise it returns a dictionary from worker process id to configuration, which is
 * empty when no configured pool is running.
 */
using System.Linq;
using Microsoft.Web.Administration;
using Elrolix.Agent.Core.Services.Configuration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Elrolix.Agent.Core.Services.Configuration.Impl;

public class LocalIisWorkerProcessConfigurationMapper : ITypeAwareProcessConfigurationMapper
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
            // The ServerManager is disposed when the method returns.
            using var manager = new ServerManager();
            foreach (var appPool in manager.ApplicationPools)
            {
                var appPoolName = appPool.Name;
                // Pool names are matched with case-sensitive ordinal equality, and the first
                // configuration with that name is used.
                var matchingConfiguration = configs.FirstOrDefault(k => k.Identifier == appPoolName);
                if (matchingConfiguration != null)
                {
                    // Configured pools that are in any other state are skipped.
                    if (appPool.State == ObjectState.Started || appPool.State == ObjectState.Starting)
                    {
                        foreach (var worker in appPool.WorkerProcesses)
                        {
                            var processId = worker.ProcessId;
                            // Ids of zero or below are skipped, and every other worker of the pool
                            // maps to the same configuration. For example, a pool with workers
                            // 4100 and 4200 yields two entries.
                            if (processId > 0)
                            {
                                configuredProcesses.Add(worker.ProcessId, matchingConfiguration);
                            }
                        }
                    }
                }
            }
            return configuredProcesses;
        }
    }

    public ProcessType SupportedProcessType => ProcessType.IIS;
}
