/*
 * Keeps one configuration provider per process type and routes each query and action to it. The
 * constructor picks the providers once: .NET Core always, an IIS provider chosen by host and IIS
 * version, and a Windows service provider on Windows outside Azure. Lookups for a type with no
 * provider return null or false. Enable, Disable, Restart, Suspend, Resume and the Supports checks
 * index the map directly, so they throw KeyNotFoundException for such a type.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

public class ServerConfigurator : IServerConfigurator
{
    /// <summary>
    /// DotNetCore always, IIS when this host has IIS, Windows for Windows services; any other
    /// ProcessType is absent from this map.
    /// </summary>
    private readonly Dictionary<ProcessType, IConfigurationProvider> _providers = new Dictionary<ProcessType, IConfigurationProvider>();
    public IAgentSettingsStore AgentSettingsStore { get; }

    /// <summary>
    /// Registers the providers that fit the host: on Azure the App Service IIS provider; elsewhere
    /// the one for the installed IIS version, and on Windows the Windows service provider.
    /// </summary>
    public ServerConfigurator(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, bool isAzure = false)
    {
        logger.LogDebug("Registering DotNetCoreConfigurationProvider provider.");
        _providers.Add(ProcessType.DotNetCore,
            new DotNetCoreConfigurationProvider(agentSettingsStore));

        // Passed to every IIS provider except the IIS 10 one, and to the Windows service provider.
        var agentVersion = typeof(ServerConfigurator).Assembly.GetName().Version;
        var iisVersion = isAzure ? null : GetIISVersion();
        // Example: registry major 8, minor 5 gives 8.5, which is below 10 and at least 7.5, so
        // IISSevenFive. 7.0 gives IISSeven, and 6.x or no IIS gives null and no IIS entry. On
        // Azure the version is not read at all.
        IConfigurationProvider iisProvider = isAzure ? new AzureIISConfigurationProvider(logger, agentSettingsStore, agentVersion)
            : iisVersion == null || iisVersion.Major < 7 ? null
            : iisVersion.Major >= 10 ? new IISTenConfigurationProvider(logger, agentSettingsStore, agentConfiguration)
            : iisVersion >= new Version(7, 5) ? new IISSevenFiveConfigurationProvider(logger, agentSettingsStore, agentConfiguration, agentVersion)
            : new IISSevenConfigurationProvider(logger, agentSettingsStore, agentConfiguration, agentVersion);
        if (iisProvider != null)
        {
            logger.LogDebug($"Registering {iisProvider.GetType().Name} provider.");
            _providers.Add(ProcessType.IIS, iisProvider);
        }

        // Azure is excluded even on Windows, so an Azure host has entries for DotNetCore and IIS
        // only.
        if (OperatingSystem.IsWindows() && !isAzure)
        {
            logger.LogDebug("Registering WindowsServiceConfigurationProvider provider.");
            _providers.Add(ProcessType.Windows, new WindowsServiceConfigurationProvider(agentSettingsStore, agentVersion, agentConfiguration));
        }
    }

    /// <summary>
    /// On Windows the installed IIS version is in the registry (InetStp). Elsewhere there is no IIS
    /// but the applicationHost.config named by APP_POOL_CONFIG, which the IIS 10 provider edits.
    /// Null when there is no IIS.
    /// </summary>
    private static Version GetIISVersion()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the version is fixed at 10.0 whenever the named file exists. An unset
            // variable passes null, and File.Exists returns false for it.
            return File.Exists(Environment.GetEnvironmentVariable("APP_POOL_CONFIG")) ? new Version(10, 0) : null;
        }

        var registryHelper = new RegistryHelper();
        // MajorVersion must come back as an int, or the result is null. A missing MinorVersion
        // counts as 0, so major 10 alone gives 10.0.
        return registryHelper.GetRegistryValue(@"SOFTWARE\Microsoft\InetStp", "MajorVersion") is int major
            ? new Version(major, registryHelper.GetRegistryValue(@"SOFTWARE\Microsoft\InetStp", "MinorVersion") as int? ?? 0)
            : null;
    }

    public bool CanProfile(ProcessType processType)
    {
        // A null provider is never added, so this amounts to whether the constructor registered a
        // provider for the type.
        return _providers.TryGetValue(processType, out _) && _providers[processType] != null;
    }

    public IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false)
    {
        if (_providers.TryGetValue(processType, out var provider))
        {
            if (reload)
            {
                // Loads with no process id, so the provider's full set is rebuilt before the list
                // is returned.
                provider.LoadConfigurationData();
            }

            return provider.GetAllConfigurations();
        }

        return null;
    }

    public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false)
    {
        if (_providers.TryGetValue(processType, out var provider))
        {
            if (reload)
            {
                provider.LoadConfigurationData();
            }

            // The .NET Core provider rescans on a miss by itself, even when reload is false.
            return provider.GetConfiguration(identifier);
        }

        return null;
    }

    public bool Enable(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Enable(configuration);
    }

    public bool Disable(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Disable(configuration);
    }

    public bool Restart(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        // SupportsRestart reports false for DotNetCore, whose Restart throws
        // NotSupportedException.
        return provider.Restart(configuration);
    }

    public bool Suspend(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Suspend(configuration);
    }

    public bool Resume(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Resume(configuration);
    }

    public bool SupportsEnableDisable(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsEnableDisable;
    }

    public bool SupportsSuspendResume(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsSuspendResume;
    }

    public bool SupportsRestart(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsRestart;
    }

    public void ReloadAll(int? processId = null)
    {
        // Providers load one after another, with no catch, so an exception from one leaves the
        // remaining providers unloaded.
        foreach (var configurationProvider in _providers)
        {
            configurationProvider.Value.LoadConfigurationData(processId);
        }
    }
}
