/*
 * Resolves and caches one configuration per process id. On a cache miss it reloads the settings
 * store and copies the first Framework or AspNetCoreWorker configuration. When there is none, it
 * builds a configuration from the process's API key or the store's default key. The copy is then
 * given the process type recorded by the profiler. SetProfilerProcessInfo folds the ASP.NET Core
 * server and legacy IIS worker types into AspNetCoreWorker, so processes recorded through this
 * class never report those two types.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Services;

    public class AzureProcessConfiguration : ProcessConfigurationProviderBase
    {
        /// <summary>
        /// No code here removes entries, so once a process is cached it keeps that configuration
        /// and process type for the life of this object.
        /// </summary>
        private readonly ConcurrentDictionary<int, IProcessConfiguration> _processConfigurationByProcessId = new();

        public AzureProcessConfiguration(IAgentSettingsStore agentSettingsStore) :
            base(agentSettingsStore)
        {
        }

        public override IProcessConfiguration GetConfigurationForProcess(int processId)
        {
            if (_processConfigurationByProcessId.ContainsKey(processId))
            {
                return _processConfigurationByProcessId[processId];
            }

            // The store is reloaded only on a cache miss, so setting changes reach only processes
            // not yet cached.
            AgentSettingsStore.Reload();

            // The first stored Framework or AspNetCoreWorker configuration is copied for every
            // process that misses the cache.
            IProcessConfiguration configuration = CopyOf(AgentSettingsStore.GetAllConfigurations().FirstOrDefault(
                c => c.ProcessType == ProcessType.Framework ||
                     c.ProcessType == ProcessType.AspNetCoreWorker));

            if (configuration is null)
            {
                // When no key is found, the method returns null and caches nothing, so a later
                // call for the same process tries again.
                var apiKey = GetApiKeyByProcessId(processId) ?? AgentSettingsStore.DefaultApiKey;

                if (string.IsNullOrEmpty(apiKey))
                {
                    return null;
                }

                configuration = new ProcessConfiguration { ApiKey = apiKey };
            }

            // This writes to this process's own copy, so the store and other cached entries keep
            // their types.
            configuration.ProcessType = GetProcessTypeById(processId);

            // If another thread cached this process first, the update delegate keeps that entry.
            // Reading back from the dictionary then gives every concurrent caller the same
            // instance.
            _processConfigurationByProcessId.AddOrUpdate(processId, configuration, (_, item) => item);

            return _processConfigurationByProcessId[processId];
        }

        public override void SetProfilerProcessInfo(int processId, ProcessType processType, string apiKey,
            string runtimeDetails)
        {
            var azureProcessType = processType;

            // A process reported as AspNetCoreServer is stored as AspNetCoreWorker, so
            // GetLanguageTypeById returns Dotnet for it instead of DotnetFramework.
            if (processType == ProcessType.AspNetCoreServer || processType == ProcessType.AspNetCoreLegacyIisWorker)
            {
                azureProcessType = ProcessType.AspNetCoreWorker;
            }

            base.SetProfilerProcessInfo(processId, azureProcessType, apiKey, runtimeDetails);
        }

        /// <summary>
        /// Calling object's protected MemberwiseClone through reflection gives a shallow copy of
        /// any implementation without the interface needing a clone method. Reference-typed members
        /// stay shared with the stored original.
        /// </summary>
        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static IProcessConfiguration CopyOf(IProcessConfiguration configuration)
        {
            return configuration is null
                ? null
                : (IProcessConfiguration)MemberwiseCloneMethod.Invoke(configuration, null);
        }
    }
