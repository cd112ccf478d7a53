/*
 * Records what the profiler reports about each process (type, API key and runtime details) plus
 * free-form metadata, in concurrent maps keyed by process id. Subclasses decide how a process's
 * configuration is built. Lookups by API key try the settings store first, then fall back to a
 * process registered with that key. An unknown process id yields ProcessType.Unknown, null strings
 * or an empty metadata copy rather than an exception.
 */
using System.Collections.Concurrent;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Services;

    public sealed class ApplicationSettingsCacheChangedEventArgs : EventArgs
    {
        public ApplicationSettingsCacheChangedEventArgs(string apiKey)
        {
            ApiKey = apiKey;
        }

        public string ApiKey { get; }
    }

    public abstract class ProcessConfigurationProviderBase : IProcessConfigurationProvider
    {
        /// <summary>
        /// An immutable record, so updates build a new value with `with` and AddOrUpdate swaps the
        /// whole entry at once.
        /// </summary>
        private sealed record ProfilerProcessInfo(ProcessType ProcessType, string ApiKey, string RuntimeDetails);
        
        protected readonly IAgentSettingsStore AgentSettingsStore;

        private readonly ConcurrentDictionary<int, ProfilerProcessInfo> _profilerProcessInfoByProcessId = new();

        /// <summary>
        /// Each inner dictionary is a plain Dictionary guarded by locking on itself, not a
        /// concurrent one.
        /// </summary>
        private readonly ConcurrentDictionary<int, Dictionary<string, string>> _metadataByProcessId = new();

        protected ProcessConfigurationProviderBase(IAgentSettingsStore agentSettingsStore)
        {
            AgentSettingsStore = agentSettingsStore;
        }

        public ProcessType GetProcessTypeById(int processId)
        {
            if (!_profilerProcessInfoByProcessId.TryGetValue(processId, out var processInfo))
            {
                return ProcessType.Unknown;
            }

            return processInfo.ProcessType;
        }

        public LanguageType GetLanguageTypeById(int processId)
        {
            const LanguageType fallingBack = LanguageType.Other;

            var processType = GetProcessTypeById(processId);

            // Unknown maps to DotnetFramework, not to the fallback; only types not listed here get
            // Other. For example, an id never reported reads as Unknown and therefore
            // DotnetFramework.
            return processType switch
            {
                ProcessType.Unknown => LanguageType.DotnetFramework,
                ProcessType.Framework => LanguageType.DotnetFramework,
                ProcessType.AspNetFramework => LanguageType.DotnetFramework,
                ProcessType.AspNetCoreLegacyIisWorker => LanguageType.DotnetFramework,
                ProcessType.AspNetCoreServer => LanguageType.DotnetFramework,
                ProcessType.WindowsService => LanguageType.DotnetFramework,
                ProcessType.AspNetCoreWorker => LanguageType.Dotnet,
                ProcessType.Ruby => LanguageType.Ruby,
                ProcessType.Node => LanguageType.Node,
                _ => fallingBack
            };
        }

        public string GetRuntimeDetailsById(int processId)
        {
            if (!_profilerProcessInfoByProcessId.TryGetValue(processId, out var processInfo))
            {
                return null;
            }

            return processInfo.RuntimeDetails;
        }

        public abstract IProcessConfiguration GetConfigurationForProcess(int processId);

        public virtual void SetProfilerProcessInfo(int processId, ProcessType processType, string apiKey,
            string runtimeDetails)
        {
            // The first report stores empty strings as null. Later reports always overwrite the
            // type but keep the old key or runtime details when the new value is empty. For
            // example, (Framework, "k1", "") followed by (AspNetCoreWorker, "", "rt") leaves
            // (AspNetCoreWorker, "k1", "rt").
            _profilerProcessInfoByProcessId.AddOrUpdate(
                processId,
                _ => new ProfilerProcessInfo(processType, EmptyToNull(apiKey), EmptyToNull(runtimeDetails)),
                (_, current) => current with
                {
                    ProcessType = processType,
                    ApiKey = string.IsNullOrEmpty(apiKey) ? current.ApiKey : apiKey,
                    RuntimeDetails = string.IsNullOrEmpty(runtimeDetails) ? current.RuntimeDetails : runtimeDetails
                });
        }

        public bool IsProfilerProcessInfoCurrent(int processId, ProcessType processType, string apiKey,
            string runtimeDetails)
        {
            if (!_profilerProcessInfoByProcessId.TryGetValue(processId, out var current))
            {
                return false;
            }

            // An empty apiKey or runtimeDetails counts as a match, just as SetProfilerProcessInfo
            // would leave that field unchanged; the type must always match. A true result
            // therefore means a matching set call would change nothing.
            return current.ProcessType == processType &&
                   (string.IsNullOrEmpty(apiKey) || current.ApiKey == apiKey) &&
                   (string.IsNullOrEmpty(runtimeDetails) || current.RuntimeDetails == runtimeDetails);
        }

        public void SetMetadataToProcess(int processId, string key, string value)
        {
            // GetOrAdd may run the factory more than once under a race, but only one dictionary is
            // stored, and every read and write locks that instance.
            var metadata = _metadataByProcessId.GetOrAdd(processId, _ => new Dictionary<string, string>());

            lock (metadata)
            {
                metadata[key] = value;
            }
        }

        public Dictionary<string, string> GetMetadataById(int processId)
        {
            if (!_metadataByProcessId.TryGetValue(processId, out var metadata))
            {
                return new Dictionary<string, string>();
            }

            lock (metadata)
            {
                // Returns a snapshot, so callers can iterate it without holding the lock and
                // without seeing later writes.
                return new Dictionary<string, string>(metadata);
            }
        }

        public string GetApiKeyByProcessId(int processId)
        {
            if (!_profilerProcessInfoByProcessId.TryGetValue(processId, out var processInfo))
            {
                return null;
            }

            return processInfo.ApiKey;
        }

        public virtual IProcessConfiguration GetConfigurationForApiKey(string apiKey)
        {
            var configuration = AgentSettingsStore.GetConfigurationByApiKey(apiKey);

            if (configuration != null)
            {
                return configuration;
            }

            // ConcurrentDictionary enumeration order is unspecified, so when several processes
            // share the key, any one of them may be chosen. A match on process id 0 looks the same
            // as no match, because 0 is the default, so it falls through.
            int processId = _profilerProcessInfoByProcessId.FirstOrDefault(pair => pair.Value.ApiKey == apiKey).Key;
            if (processId != default)
            {
                return GetConfigurationForProcess(processId);
            }

            // Both lookups failed, so this returns the store's null result.
            return configuration;
        }

        private static string EmptyToNull(string value)
        {
            // Normalising empty strings to null makes "" and null look the same in stored records
            // and in GetApiKeyByProcessId results.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
