/*
 * Maps process ids to the profiling configuration that applies to them, for IIS worker processes,
 * Windows processes and dotnet processes. Execute reloads the settings store every 180 seconds,
 * and each reload raises SettingsReloaded, whose handler rebuilds the cached map for all three
 * process types. GetConfigurationForProcess answers from that shared concurrent map. On a miss it
 * refreshes only the type the process belongs to, then tries a standalone configuration matched by
 * process name, and finally builds one from the default API key. Cancelling the token ends the
 * loop and detaches the handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

using Microsoft.Web.Administration;

namespace Mindscape.Elrolix.Agent.Services
{
    /// <summary>
    /// Keeps track of which profiling configuration applies to each running process.
    /// </summary>
    public class ProcessMonitor : ProcessConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly ILogger _logger;
        private readonly CancellationToken _token;
        private readonly IServerConfigurator _serverConfigurator;
        /// <summary>
        /// Shared by the reload handler and by callers of GetConfigurationForProcess, hence
        /// concurrent. When one type is refreshed, entries are picked by their configuration's
        /// ProcessType.
        /// </summary>
        private readonly ConcurrentDictionary<int, IProcessConfiguration> _processConfigurationByProcessId = new ConcurrentDictionary<int, IProcessConfiguration>();

        public ProcessMonitor(IAgentSettingsStore agentSettingsStore, IServerConfigurator serverConfigurator, ILogger logger, CancellationToken token) : base(agentSettingsStore)
        {
            _agentSettingsStore = agentSettingsStore;
            _logger = logger;
            _token = token;
            _serverConfigurator = serverConfigurator;

            _agentSettingsStore.SettingsReloaded += OnSettingsReloaded;

            // Unsubscribing on cancellation keeps later reloads from refreshing a stopped monitor.
            // If the token is already cancelled, Register runs this callback at once.
            token.Register(() =>
            {
                agentSettingsStore.SettingsReloaded -= OnSettingsReloaded;
            });
        }

        public void Execute()
        {
            // The first reload happens immediately, before any wait.
            while (!_token.IsCancellationRequested)
            {
                _agentSettingsStore.Reload();   // This will cause OnSettingsReloaded to trigger RefreshAll()

                // Waiting on the token's handle rather than sleeping lets cancellation end the
                // wait early, so a stop request is seen without waiting out the full 180 seconds.
                _token.WaitHandle.WaitOne(TimeSpan.FromSeconds(180));
            }

            _logger.Log("ProcessMonitor stopped");
        }

        private void OnSettingsReloaded(object sender, EventArgs args)
        {
            RefreshAll();
        }

        /// <summary>
        /// Refresh the known process configurations for every process type
        /// </summary>
        internal void RefreshAll()
        {
            // Each type is refreshed in its own try block, so an error in one source is logged and
            // still lets the other types refresh.
            try
            {
                var currentProcessConfigurations = GetIISWorkerProcesses();
                RefreshProcessesByProcessType(ProcessType.IIS, currentProcessConfigurations);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }

            try
            {
                var currentProcessConfigurations = GetWindowsProcesses();
                RefreshProcessesByProcessType(ProcessType.Windows, currentProcessConfigurations);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }

            try
            {
                var currentProcessConfigurations = GetDotNetCoreProcesses();
                RefreshProcessesByProcessType(ProcessType.DotNetCore, currentProcessConfigurations);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        /// <summary>
        /// Returns null when IIS can't be profiled or has no configurations.
        /// RefreshProcessesByProcessType treats null as no current processes and drops every cached
        /// IIS entry.
        /// </summary>
        public virtual IDictionary<int, IProcessConfiguration> GetIISWorkerProcesses()
        {
            if (!_serverConfigurator.CanProfile(ProcessType.IIS))
            {
                return null;
            }

            var iisApplicationConfigurations = _agentSettingsStore.GetConfigurations(ProcessType.IIS);
            if (iisApplicationConfigurations.Length == 0)
            {
                return null;
            }

            var currentProcessConfigurations = new Dictionary<int, IProcessConfiguration>();
            using (var serverManager = new ServerManager())
            {
                foreach (var pool in serverManager.ApplicationPools)
                {
                    var identifier = pool.Name;
                    // Pools are matched to configurations by exact, case-sensitive name, and pools
                    // with no configuration are skipped.
                    var configuration = iisApplicationConfigurations.FirstOrDefault(k => k.Identifier == identifier);
                    if (configuration != null)
                    {
                        // Only pools that are started or starting contribute worker processes, and
                        // ids of 0 or less are ignored.
                        if (pool.State == ObjectState.Started || pool.State == ObjectState.Starting)
                        {
                            foreach (var process in pool.WorkerProcesses)
                            {
                                var processId = process.ProcessId;
                                if (processId > 0)
                                {
                                    // Dictionary.Add throws on a repeated process id. Inside
                                    // RefreshAll, that exception is logged and the IIS refresh is
                                    // skipped for this round.
                                    currentProcessConfigurations.Add(process.ProcessId, configuration);
                                }
                            }
                        }
                    }

                }
            }

            return currentProcessConfigurations;
        }

        public virtual IDictionary<int, IProcessConfiguration> GetWindowsProcesses()
        {
            if (!_serverConfigurator.CanProfile(ProcessType.Windows))
            {
                return null;
            }

            var windowsServiceConfigurations = _agentSettingsStore.GetConfigurations(ProcessType.Windows);
            if (windowsServiceConfigurations.Length == 0)
            {
                return null;
            }

            var currentProcessConfigurations = new Dictionary<int, IProcessConfiguration>();
            foreach (var configuration in windowsServiceConfigurations)
            {
                // A result of 0 is treated as no matching process, and that configuration is left
                // out.
                var processId = configuration.Identifier.GetProcessId();
                if (processId != 0)
                {
                    currentProcessConfigurations.Add(processId, configuration);
                }
            }

            return currentProcessConfigurations;
        }

        public virtual IDictionary<int, IProcessConfiguration> GetDotNetCoreProcesses()
        {
            if (!_serverConfigurator.CanProfile(ProcessType.DotNetCore))
            {
                return null;
            }

            var configurations = _agentSettingsStore.GetConfigurations(ProcessType.DotNetCore);
            if (configurations.Length == 0)
            {
                return null;
            }

            var currentProcessConfigurations = new Dictionary<int, IProcessConfiguration>();

            // Only processes named dotnet are considered. When GetDotNetCoreProcessName returns
            // null, the process stays unmatched.
            var currentDotNetProcesses = Process.GetProcessesByName("dotnet");
            foreach (var process in currentDotNetProcesses)
            {
                var dotnetCoreProcessDll = process.GetDotNetCoreProcessName();
                if (dotnetCoreProcessDll != null)
                {
                    // Unlike the IIS pool match, this comparison ignores case.
                    var configuration = configurations.FirstOrDefault(k => k.Identifier.Equals(dotnetCoreProcessDll, StringComparison.OrdinalIgnoreCase));
                    if (configuration != null)
                    {
                        currentProcessConfigurations.Add(process.Id, configuration);
                    }
                }
            }

            return currentProcessConfigurations;
        }

        /// <summary>
        /// Worked example: the cache holds {10: IIS, 11: IIS, 12: Windows} and the current IIS set
        /// is {11, 13}. Id 10 is removed, 11 is updated, 13 is added, and 12 is untouched because
        /// only IIS entries were candidates for removal.
        /// </summary>
        private void RefreshProcessesByProcessType(ProcessType processType, IDictionary<int, IProcessConfiguration> currentProcessConfigurations)
        {
            // Remove any processes of this type that are no longer current
            var processIdsToRemove = _processConfigurationByProcessId
                .Where(kvp => kvp.Value.ProcessType == processType)
                .Select(kvp => kvp.Key).ToList();

            if (currentProcessConfigurations != null)
            {
                foreach (var kvp in currentProcessConfigurations)
                {
                    var processId = kvp.Key;
                    var configuration = kvp.Value;

                    // Any id still present in the current set survives. Whatever remains in the
                    // list afterwards has disappeared since the last refresh.
                    processIdsToRemove.Remove(processId);

                    // AddOrUpdate overwrites the existing value, so a live process whose
                    // configuration changed picks up the new one.
                    _processConfigurationByProcessId.AddOrUpdate(processId, configuration, (id, config) => configuration);
                }
            }

            // With a null or empty current set, every cached entry of this type ends up here and
            // is removed.
            foreach (var processId in processIdsToRemove)
            {
                IProcessConfiguration config;
                _processConfigurationByProcessId.TryRemove(processId, out config);
            }
        }

        public override IProcessConfiguration GetConfigurationForProcess(int processId)
        {
            // If we already know which configuration applies, return it
            if (_processConfigurationByProcessId.TryGetValue(processId, out var knownConfiguration))
            {
                return knownConfiguration;
            }

            // If not, check if it might not have been a process we started before
            Process process = null;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id. That leaves
                // process null, and the lookup goes straight to the default key.
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // The process is dead
            }
            if (process != null)
            {
                try
                {
                    // Only the type this process belongs to is refreshed, which is cheaper than
                    // RefreshAll. Cached entries of the other types stay as they were.
                    var processType = GetProcessTypeById(processId);
                    switch (processType)
                    {
                        case ProcessType.IIS:
                            var currentIISWorkerProcesses = GetIISWorkerProcesses();
                            RefreshProcessesByProcessType(ProcessType.IIS, currentIISWorkerProcesses);
                            break;
                        case ProcessType.Windows:
                            var currentProcessConfigurations = GetWindowsProcesses();
                            RefreshProcessesByProcessType(ProcessType.Windows, currentProcessConfigurations);
                            break;
                        case ProcessType.DotNetCore:
                            var currentDotNetCoreProcesses = GetDotNetCoreProcesses();
                            RefreshProcessesByProcessType(ProcessType.DotNetCore, currentDotNetCoreProcesses);
                            break;
                    }

                    // After the refresh, the cache is checked again because the process may have
                    // just been added.
                    if (_processConfigurationByProcessId.TryGetValue(processId, out var refreshedConfiguration))
                    {
                        return refreshedConfiguration;
                    }

                    // Reading ProcessName throws InvalidOperationException if the process has
                    // exited in the meantime, which is caught below.
                    var standaloneKey = _agentSettingsStore.GetConfiguration(ProcessType.Standalone, process.ProcessName);
                    if (standaloneKey != null)
                    {
                        // Caching the standalone match lets the next call for this id return from
                        // the first lookup.
                        _processConfigurationByProcessId.AddOrUpdate(process.Id, standaloneKey, (id, config) => standaloneKey);
                        return standaloneKey;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process is dead    
                }
            }

            // The default configuration is built fresh on each call and never cached. A process
            // with no match therefore repeats the refresh and lookups every time it is queried.
            var defaultApiKey = _agentSettingsStore.DefaultApiKey;
            if (!string.IsNullOrEmpty(defaultApiKey))
            {
                return new ProcessConfiguration()
                {
                    ApiKey = defaultApiKey,
                    ProcessType = ProcessType.Default
                };
            }

            // Null means no configuration applies: the process matched nothing and no default API
            // key is set.
            return null;
        }
    }
}
