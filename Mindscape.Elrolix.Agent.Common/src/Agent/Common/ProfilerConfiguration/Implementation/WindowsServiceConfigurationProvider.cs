/*
 * Lists the machine's Windows services as profiler targets and enables or disables profiling for
 * one by editing the Environment value under its key in SYSTEM\CurrentControlSet\Services. The
 * constructor loads the list immediately, taking each service's settings from the agent settings
 * store when present and otherwise from the registry. Enable and Disable merge entries into the
 * service's existing environment through the registry helper, then record the state in the
 * settings store. Suspend and Resume add a stored suspended flag on top of Disable and Enable, and
 * Restart stops and starts a running service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    public class WindowsServiceConfigurationProvider : ConfigurationProviderBase
    {
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly List<WindowsServiceConfiguration> _configurations;
        private readonly IAgentPathConfiguration _agentConfiguration;
        private readonly IRegistryHelper _registryHelper;

        public WindowsServiceConfigurationProvider(IAgentSettingsStore agentSettingsStore, Version agentVersion, IAgentPathConfiguration agentConfiguration, IRegistryHelper registryHelper = null) :
            base(false)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
            // The default helper uses HKEY_LOCAL_MACHINE, which holds the service keys.
            _registryHelper = registryHelper ?? new RegistryHelper();
            _configurations = new List<WindowsServiceConfiguration>();

            LoadConfigurationData();
        }

        /// <summary>
        /// processId is not used. The list is rebuilt from scratch on each call, ordered by display
        /// name.
        /// </summary>
        public override void LoadConfigurationData(int? processId = null)
        {
            _configurations.Clear();

            var services = ServiceController.GetServices();
            foreach (var service in services.OrderBy(s => s.DisplayName))
            {
                var config = new WindowsServiceConfiguration(service);

                var storedConfiguration = _agentSettingsStore.GetConfiguration(APM.Messages.Binary.ProcessType.ExternalHost, config.Identifier);
                if (storedConfiguration != null)
                {
                    config.ApiKey = storedConfiguration.ApiKey;
                    config.IsSuspended = storedConfiguration.Suspended;
                    // A null Enabled in the store counts as not enabled.
                    config.IsEnabled = storedConfiguration.Enabled ?? false;
                    config.StartupPeriod = storedConfiguration.StartupPeriod;
                }
                else
                {
                    // When registry access is denied, IsEnabled stays false and the service is
                    // still listed.
                    try
                    {
                        // This read the registry, which requires elevation
                        config.IsEnabled = IsEnabled(config);
                    }
                    catch (SecurityException)
                    {
                    }
                }

                _configurations.Add(config);
            }
        }

        public override IList<IProfilerConfiguration> GetAllConfigurations()
        {
            return _configurations.Cast<IProfilerConfiguration>().ToList();
        }

        public override bool Enable(IProfilerConfiguration configuration)
        {
            var rootKey = GetServiceRegistryKey(configuration);
            if (rootKey == null)
            {
                return false;
            }

            // Only these names are touched; variables with other names in the service's
            // Environment value survive the merge.
            var dictionary = new Dictionary<string, string>
            {
                {CorEnableProfilingKeyName, "1"},
                {CorProfilerKeyName, CorProfilerValue},
                {ProfilerCompatibilityKeyName, ProfilerCompatibilityValue},
                {ProfilerStartupPeriodKeyName, configuration.StartupPeriod.ToString()},
                {ProfilerDebugLogLevelKeyName, configuration.DebugMode ? "Everything" : "Nothing"},
                {ProfilerBlacklistKeyName, BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey)},
                {ProfilerApiKeyName, configuration.ApiKey}
            };

            // A DLL path that is not found is left out of the dictionary, so any existing value
            // under that name is kept.
            var x64PathToLatestDll = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode, configuration.LowOverheadMode);
            if (x64PathToLatestDll != null)
            {
                dictionary.Add(CorProfilerPath64KeyName, x64PathToLatestDll);
            }

            var x86PathToLatestDll = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode, configuration.LowOverheadMode);
            if (x86PathToLatestDll != null)
            {
                dictionary.Add(CorProfilerPath32KeyName, x86PathToLatestDll);
            }

            _registryHelper.UpdateEnvironmentVariables(rootKey, dictionary);

            _agentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.ExternalHost, configuration.Identifier, true);
            return true;
        }

        public override bool Disable(IProfilerConfiguration configuration)
        {
            var rootKey = GetServiceRegistryKey(configuration);
            if (rootKey == null)
            {
                return false;
            }

            // Null values make UpdateEnvironmentVariables drop these names, and if no variables
            // remain, the whole Environment value is deleted.
            var dictionary = new Dictionary<string, string>
            {
                {CorEnableProfilingKeyName, null},
                {CorProfilerKeyName, null},
                {ProfilerCompatibilityKeyName, null},
                {CorProfilerPath32KeyName, null},
                {CorProfilerPath64KeyName, null},
                {ProfilerStartupPeriodKeyName, null},
                {ProfilerDebugLogLevelKeyName, null},
                {ProfilerBlacklistKeyName, null},
                {ProfilerApiKeyName, null}
            };

            _registryHelper.UpdateEnvironmentVariables(rootKey, dictionary);

            _agentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.ExternalHost, configuration.Identifier, false);
            return true;
        }

        /// <summary>
        /// Applies only to enabled, modifiable services. The suspended flag is stored only after
        /// Disable succeeds, so a failed disable leaves the flag unset.
        /// </summary>
        public override bool Suspend(IProfilerConfiguration configuration)
        {
            if (!configuration.IsEnabled || !configuration.CanModify)
            {
                return false;
            }

            var success = Disable(configuration);
            if (!success)
            {
                return false;
            }

            _agentSettingsStore.SetSuspendedStatus(APM.Messages.Binary.ProcessType.ExternalHost, configuration.Identifier, true);
            return true;
        }

        public override bool Resume(IProfilerConfiguration configuration)
        {
            // Resume uses the stored suspended flag, not the configuration object; the flag is
            // cleared once Enable succeeds.
            var wasSuspended = _agentSettingsStore.IsSuspended(APM.Messages.Binary.ProcessType.ExternalHost, configuration.Identifier);
            if (!wasSuspended)
            {
                return false;
            }

            // Unlike Suspend, there is no IsEnabled or CanModify check here, though
            // GetServiceRegistryKey still refuses configurations that cannot be modified.
            var success = Enable(configuration);
            if (!success)
            {
                return false;
            }

            _agentSettingsStore.SetSuspendedStatus(APM.Messages.Binary.ProcessType.ExternalHost, configuration.Identifier, false);
            return true;
        }

        public override bool Restart(IProfilerConfiguration configuration)
        {
            // Matches on ServiceName, which is the Identifier, not on the display name. A service
            // that is missing, not running or unable to stop is left alone, and false is returned.
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == configuration.Identifier);
            if (service != null && service.Status == ServiceControllerStatus.Running && service.CanStop)
            {
                service.Stop();
                // WaitForStatus without a timeout blocks until the service reports Stopped.
                service.WaitForStatus(ServiceControllerStatus.Stopped);

                service.Start();
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for a null or non-modifiable configuration, or when opening the key throws
        /// SecurityException.
        /// </summary>
        private IRegistryKeyWrapper GetServiceRegistryKey(IProfilerConfiguration configuration)
        {
            if (configuration == null || !configuration.CanModify)
            {
                return null;
            }

            try
            {
                // For example, the Identifier "W3SVC" gives
                // SYSTEM\CurrentControlSet\Services\W3SVC, which the helper opens writable.
                var keyPath = @"SYSTEM\CurrentControlSet\Services\" + configuration.Identifier;
                var rootKey = _registryHelper.GetRegistryKey(keyPath);
                return new RegistryKeyWrapper(rootKey);
            }
            catch (SecurityException)
            {
            }

            return null;
        }

        private bool IsEnabled(WindowsServiceConfiguration service)
        {
            var rootKey = GetServiceRegistryKey(service);
            if (rootKey == null)
            {
                return false;
            }

            // Names that are missing leave their out variables null, which fails the comparison
            // below.
            var keyValuePairs = _registryHelper.GetEnvironmentVariables(rootKey);

            string envEnabled, envProfilerPath, envChecker;
            keyValuePairs.TryGetValue(CorEnableProfilingKeyName, out envEnabled);
            keyValuePairs.TryGetValue(CorProfilerKeyName, out envProfilerPath);
            keyValuePairs.TryGetValue(ProfilerCompatibilityKeyName, out envChecker);

            // The same three-value rule as the IIS providers.
            return envEnabled == "1" && envProfilerPath == CorProfilerValue && envChecker == ProfilerCompatibilityValue;
        }
    }
}
