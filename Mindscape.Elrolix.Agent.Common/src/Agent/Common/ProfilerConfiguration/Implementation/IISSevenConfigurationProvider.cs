/*
 * Turns the profiler on or off for an IIS 7 application pool by writing or deleting values in the
 * Environment key under the pool identity's SID in HKEY_USERS, and records the state in the agent
 * settings store. Enable, Disable, IsEnabled and GetIISEnvironmentVariable all go through
 * GetRootKey. GetRootKey loads the base configurations, resolves the pool, and then uses
 * ServerManager to turn on LoadUserProfile, run the ConfigureAdditionalPrerequisites hook and, if
 * asked, start a stopped pool. When any of that changed something, it polls for the registry key,
 * which may not yet exist.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    public class IISSevenConfigurationProvider : IISConfigurationProviderBase
    {
        private readonly IAgentPathConfiguration _agentConfiguration;

        public IISSevenConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore,
            IAgentPathConfiguration agentConfiguration, Version agentVersion)
            : base(logger, agentSettingsStore, false)
        {
            _agentConfiguration = agentConfiguration;
        }

        /// <summary>
        /// Passes forceAppPoolStart true, so a stopped pool is started before the key is looked up.
        /// </summary>
        public override bool Enable(IProfilerConfiguration configuration)
        {
            var rootKey = GetRootKey(configuration, true);

            if (rootKey == null)
            {
                Logger.LogDebug("Cannot enable as root environment registry key not found for apppool " + configuration.Name);

                return false;
            }

            var registryValueNames = rootKey.GetValueNames();
            var registryNames = new[]
            {CorEnableProfilingKeyName, CorProfilerKeyName, ProfilerCompatibilityKeyName, ProfilerBlacklistKeyName, CorProfilerPath64KeyName, CorProfilerPath32KeyName, ProfilerStartupPeriodKeyName, ProfilerDebugLogLevelKeyName};
            foreach (var registryName in registryNames)
            {
                if (!registryValueNames.Contains(registryName))
                {
                    rootKey.CreateSubKey(registryName);
                }
            }

            rootKey.SetValue(CorEnableProfilingKeyName, "1");
            rootKey.SetValue(CorProfilerKeyName, CorProfilerValue);
            rootKey.SetValue(ProfilerCompatibilityKeyName, ProfilerCompatibilityValue);

            // The blacklist path is built from the agent path configuration and the
            // configuration's ApiKey.
            rootKey.SetValue(ProfilerBlacklistKeyName, BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey));

            // StartupPeriod is stored as decimal text, so 60 becomes "60". DebugMode selects the
            // log level "Everything"; otherwise it is "Nothing".
            rootKey.SetValue(ProfilerStartupPeriodKeyName, configuration.StartupPeriod.ToString());
            rootKey.SetValue(ProfilerDebugLogLevelKeyName, configuration.DebugMode ? "Everything" : "Nothing");

            // A DLL path is written only when the locator finds one, so when a build is missing,
            // any earlier value under that name is left as it was.
            var x64PathToLatestDll = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode, configuration.LowOverheadMode);
            if (x64PathToLatestDll != null)
            {
                rootKey.SetValue(CorProfilerPath64KeyName, x64PathToLatestDll);
            }

            var x86PathToLatestDll = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode, configuration.LowOverheadMode);
            if (x86PathToLatestDll != null)
            {
                rootKey.SetValue(CorProfilerPath32KeyName, x86PathToLatestDll);
            }

            // The settings store is updated only after all the registry writes above have run
            // without throwing.
            AgentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.AspNet, configuration.Identifier, true);

            return true;
        }

        /// <summary>
        /// Disable also starts a stopped pool, because the key must be reachable before its values
        /// can be deleted.
        /// </summary>
        public override bool Disable(IProfilerConfiguration configuration)
        {
            var rootKey = GetRootKey(configuration, true);
            if (rootKey == null)
            {
                Logger.LogDebug("Cannot disable as root environment registry key not found for apppool " + configuration.Name);

                return false;
            }

            // With false, DeleteValue does not throw for a value that is already absent, so
            // calling Disable twice is harmless.
            rootKey.DeleteValue(CorEnableProfilingKeyName, false);
            rootKey.DeleteValue(CorProfilerKeyName, false);
            rootKey.DeleteValue(ProfilerCompatibilityKeyName, false);
            rootKey.DeleteValue(ProfilerBlacklistKeyName, false);
            rootKey.DeleteValue(CorProfilerPath32KeyName, false);
            rootKey.DeleteValue(CorProfilerPath64KeyName, false);
            rootKey.DeleteValue(ProfilerStartupPeriodKeyName, false);
            rootKey.DeleteValue(ProfilerDebugLogLevelKeyName, false);

            AgentSettingsStore.SetEnabled(APM.Messages.Binary.ProcessType.AspNet, configuration.Identifier, false);

            return true;
        }

        /// <summary>
        /// Uses the argument directly if it already is an IISApplicationConfiguration; otherwise it
        /// matches the argument's Identifier against the loaded pool names.
        /// </summary>
        private RegistryKey GetRootKey(IProfilerConfiguration configuration, bool forceAppPoolStart)
        {
            EnsureConfigurationLoaded();

            var iisApplicationConfiguration = configuration as IISApplicationConfiguration
                                              ?? Configurations.Where(c => c.Name == configuration.Identifier)
                                                  .FirstOrDefault();

            if (iisApplicationConfiguration == null)
            {
                Logger.LogDebug("Configuration not found for apppool " + configuration.Identifier);

                return null;
            }

            // Prerequisites are applied on every call, including reads such as IsEnabled. Reads
            // pass false, so a stopped pool stays stopped.
            var changesMade = EnsurePrerequisitesConfigured(iisApplicationConfiguration, forceAppPoolStart);

            var rootKey = GetAppPoolEnvironmentRegistryKey(iisApplicationConfiguration);

            // Retries only when something was changed: up to 10 attempts one second apart, so the
            // caller can block about ten seconds and still get null. With no changes, a missing
            // key returns null at once.
            if (changesMade && rootKey == null)
            {
                for (var retryCount = 0; retryCount < 10; retryCount++)
                {
                    Thread.Sleep(1000);
                    rootKey = GetAppPoolEnvironmentRegistryKey(iisApplicationConfiguration);
                    if (rootKey != null)
                    {
                        break;
                    }
                }
            }

            return rootKey;
        }

        /// <summary>
        /// Returns true when LoadUserProfile was turned on, when the hook reported a change, or
        /// when a stopped pool was started.
        /// </summary>
        private bool EnsurePrerequisitesConfigured(IISApplicationConfiguration configuration, bool forceAppPoolStart )
        {
            var changesMade = false;
            using (var localServer = new ServerManager())
            {
                // First throws if no pool has this name.
                var appPool = localServer.ApplicationPools.First(ap => ap.Name == configuration.Name);

                if (!appPool.ProcessModel.LoadUserProfile)
                {
                    Logger.LogDebug("Setting LoadUserProfile=true for apppool " + appPool.Name);
                    appPool.ProcessModel.LoadUserProfile = true;
                    changesMade = true;
                }

                if (ConfigureAdditionalPrerequisites(localServer, appPool))
                {
                    changesMade = true;
                }

                // Changes are committed before the start attempt, so the pool starts with the
                // updated settings.
                localServer.CommitChanges();

                if (forceAppPoolStart && appPool.State == ObjectState.Stopped)
                {
                    Logger.LogDebug("Starting apppool " + appPool.Name + " as it was stopped and forceAppPoolStart=true");
                    changesMade = true;
                    appPool.Start();
                }
            }

            return changesMade;
        }

        /// <summary>
        /// Base hook: when no worker process is running or starting, it sends GET requests to up to
        /// five of the pool's binding URIs so IIS starts a worker. It returns false when a worker
        /// is already up.
        /// </summary>
        protected virtual bool ConfigureAdditionalPrerequisites(ServerManager localServer, ApplicationPool applicationPool)
        {
            if (applicationPool.WorkerProcesses.Any(wp => wp.State == WorkerProcessState.Running || wp.State == WorkerProcessState.Starting))
            {
                return false;
            }

            try
            {
                var bindingUris = GetApplicationBindingUris(localServer, applicationPool);

                var webClient = new WebClient();
                foreach (var uri in bindingUris.Take(5))
                {
                    Logger.LogDebug($"Making GET request to {uri} to trigger apppool load");

                    // Requests are fired without being awaited. Any exception from building the
                    // URIs or sending is swallowed, and true is still returned.
                    webClient.DownloadStringAsync(uri);
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// The path is the identity SID followed by \Environment, opened writable under HKEY_USERS.
        /// The result is null when the key does not exist.
        /// </summary>
        private RegistryKey GetAppPoolEnvironmentRegistryKey(IISApplicationConfiguration appPoolConfig)
        {
            var registryHelper = new RegistryHelper(RegistryHive.Users);
            var keyPath = appPoolConfig.IdentitySid + @"\Environment";
            var rootKey = registryHelper.GetRegistryKey(keyPath);
            return rootKey;
        }

        /// <summary>
        /// The pool identity's Environment registry key holds the variables here, as Enable writes
        /// them.
        /// </summary>
        protected override string GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName)
        {
            return GetRootKey(appPoolConfig, false)?.GetValue(envVariableName) as string;
        }

        protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
        {
            // No forced start here, so a stopped pool whose key is missing reads as disabled.
            var rootKey = GetRootKey(appPoolConfig, false);
            if (rootKey == null)
            {
                return false;
            }

            var envEnabled = (string)rootKey.GetValue(CorEnableProfilingKeyName);
            var envProfilerPath = (string)rootKey.GetValue(CorProfilerKeyName);
            var envCompatChecker = (string)rootKey.GetValue(ProfilerCompatibilityKeyName);

            // All three values must match exactly. The DLL paths, startup period and log level are
            // not checked.
            return envEnabled == "1" && envProfilerPath == CorProfilerValue && envCompatChecker == ProfilerCompatibilityValue;
        }
    }
}
