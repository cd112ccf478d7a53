/*
 * Finds .NET Core processes on the machine and builds a configuration for each one.
 * LoadConfigurationData clears the list and takes either one process by id or all processes. It
 * skips excluded names and keeps a process only if one of its loaded modules passes the .NET Core
 * check. CreateConfiguration then merges in stored settings or, for a process not yet stored, its
 * environment variables. Enable and Disable only write the enabled flag to the settings store;
 * suspend, resume and restart throw NotSupportedException, matching their flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Gapotchenko.FX.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Agent.Common.Utilities;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public sealed class DotNetCoreConfigurationProvider : ConfigurationProviderBase
{
    /// <summary>
    /// Compared case-insensitively with ProcessName. Listed processes are skipped before their
    /// module list is read.
    /// </summary>
    private static readonly string[] ExcludedProcesses =
    [
        "dotnet",
        "dotnet.exe",
        "JetBrains.Etw.Collector.Host",
        "dotnet.dll",
        "ElrolixAgent",
        "nvcontainer",
        "ElrolixAgent.exe",
        "Rider.Backend",
        "spoolsv",
        "svchost",
        "WUDFHost",
        "Idle",
        "System",
        "Secure System",
        "Registry",
        "conhost",
        "SearchIndexer",
        "backgroundTaskHost",
        "RuntimeBroker",
        "dllhost",
        "Memory Compression",
        "smss",
        "csrss",
        "wininit",
        "LsaIso",
        "services",
        "MsMpEng",
        "NisSrv",
        "SecurityHealthService",
        "SgrmBroker",
        "chrome",
        "msedge",
        "NVIDIA Share",
        "slack",
        "1Password",
        "OneDrive",
        "NVDisplay.Container"
    ];

    private readonly IAgentSettingsStore _agentSettingsStore;
    private readonly List<DotNetCoreConfiguration> _configurations;

    public override bool SupportsEnableDisable => true;

    public override bool SupportsSuspendResume => false;

    public override bool SupportsRestart => false;

    public DotNetCoreConfigurationProvider(IAgentSettingsStore agentSettingsStore) : base(false)
    {
        _agentSettingsStore = agentSettingsStore;
        _configurations = new List<DotNetCoreConfiguration>();
    }

    public override void LoadConfigurationData(int? processId = null)
    {
        // Cleared first, so a load with a process id leaves at most that one process in the list
        // and drops every other entry.
        _configurations.Clear();
        Process[] processes;
        if (processId != null)
        {
            try
            {
                // GetProcessById throws for an id that is not running. The catch turns that, and
                // any other failure, into an empty scan.
                processes = [Process.GetProcessById(processId.Value)];
            }
            catch
            {
                processes = Array.Empty<Process>();
            }
        }
        else
        {
            processes = Process.GetProcesses();
        }

        foreach (var process in processes)
        {
            if (ExcludedProcesses.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            string runtimeName = null;

            try
            {
                // Reading Modules can throw, for example when access to the process is denied. The
                // catch below skips that process instead of ending the whole scan.
                foreach (ProcessModule processModule in process.Modules)
                {
                    if (ProcessHelpers.IsDotNetCoreModule(processModule.FileName))
                    {
                        // The identifier is the process name, not the module path. Two processes
                        // with the same name give two entries with the same identifier.
                        runtimeName = process.ProcessName;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                continue;
            }

            if (runtimeName == null)
            {
                continue;
            }
            var config = CreateConfiguration(runtimeName, _agentSettingsStore, process);
            _configurations.Add(config);
        }
    }

    public static DotNetCoreConfiguration CreateConfiguration(string dotNetCoreProcessDll, IAgentSettingsStore agentSettingsStore, Process runningProcess)
    {
        var configuration = new DotNetCoreConfiguration(dotNetCoreProcessDll, runningProcess);
        var existing = agentSettingsStore.GetConfiguration(ProcessType.DotNetCore, configuration.Identifier);
        var saveToFile = false;
        if (existing != null)
        {
            configuration.ApiKey = existing.ApiKey;
            configuration.IsEnabled = existing.Enabled ?? false;
            configuration.StartupPeriod = existing.StartupPeriod;
        }
        else if (runningProcess != null)
        {
            saveToFile = true;
            // Only reached for a process with no stored entry; a stored entry always wins over the
            // environment.
            var procVars = runningProcess.ReadEnvironmentVariables();
            configuration.ApiKey = procVars.ContainsKey(ProfilerApiKeyName)
                ? procVars[ProfilerApiKeyName]
                : agentSettingsStore.DefaultApiKey;
            // The presence of either enable key is enough and its value is not checked, so
            // COR_ENABLE_PROFILING=0 still counts as enabled.
            configuration.IsEnabled = procVars.ContainsKey(CorEnableProfilingKeyName) || procVars.ContainsKey(CoreClrEnableProfilingKeyName);
            // Example: PROTON_STARTUP_PERIOD=30 sets 30, while a value such as abc fails TryParse
            // and the default of 60 stays.
            if (procVars.ContainsKey(ProfilerStartupPeriodKeyName) && int.TryParse(procVars[ProfilerStartupPeriodKeyName], out var startupPeriod))
            {
                configuration.StartupPeriod = startupPeriod;
            }
        }

        configuration.ProcessType = ProcessType.DotNetCore;
        // existing is null for a new process, which yields Thumbprint settings with amount 1,
        // interval 1 and Minutes.
        configuration.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(existing);

        // A new process is stored only when its environment showed profiling on. A disabled one is
        // read from its environment again on each load.
        if (existing == null && saveToFile && configuration.IsEnabled)
        {
            agentSettingsStore.SetConfiguration(ProcessType.DotNetCore, configuration);
            agentSettingsStore.SaveChanges();
        }

        return configuration;
    }

    public override IList<IProfilerConfiguration> GetAllConfigurations()
    {
        // Returns a new list, so callers can't add to or remove from the provider's own list.
        return _configurations.Cast<IProfilerConfiguration>().ToList();
    }

    public override IProfilerConfiguration GetConfiguration(string identifier)
    {
        var existing = base.GetConfiguration(identifier);
        if (existing is null)
        {
            // A miss rescans all processes and replaces the current list, then searches once more.
            // A second miss returns null.
            LoadConfigurationData();
        }

        return base.GetConfiguration(identifier);
    }

    public override bool Enable(IProfilerConfiguration configuration)
    {
        // Only the store's flag for this identifier changes; the configuration object passed in
        // keeps its IsEnabled value, and true is returned in every case.
        _agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, true);
        return true;
    }

    public override bool Disable(IProfilerConfiguration configuration)
    {
        _agentSettingsStore.SetEnabled(ProcessType.DotNetCore, configuration.Identifier, false);
        return true;
    }

    public override bool Suspend(IProfilerConfiguration configuration)
    {
        throw new NotSupportedException();
    }

    public override bool Resume(IProfilerConfiguration configuration)
    {
        throw new NotSupportedException();
    }

    public override bool Restart(IProfilerConfiguration configuration)
    {
        throw new NotSupportedException();
    }
}
