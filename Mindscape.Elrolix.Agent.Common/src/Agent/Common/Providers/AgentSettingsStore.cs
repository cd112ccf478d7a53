/*
 * Persists agent settings (agent id, default API key and per-process configurations) as indented
 * JSON through an ISettingsFileStore and answers queries from an in-memory copy. The constructor
 * calls Reload, which creates the file when missing, deserialises it, falls back to defaults on
 * empty, unreadable or corrupt content, rebuilds the API-key index and raises the events. Most
 * mutators edit the in-memory AgentSettings and then rewrite the whole file through SaveChanges.
 * SetConfiguration and the sampling and blacklist setters write nothing here, so their changes
 * reach the file on the next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class AgentSettingsStore : IAgentSettingsStore
    {
        public event EventHandler? SettingsChanged;

        public event EventHandler? SettingsReloaded;

        private readonly string _settingsFileName;
        private readonly ISettingsFileStore _settingsFileStore;
        private readonly ILogger _logger;

        /// <summary>
        /// Current settings, replaced wholesale by each Reload; every accessor reads through it.
        /// </summary>
        private AgentSettings? _agentSettings;
        /// <summary>
        /// Raw JSON text from the last Reload, compared with the next load's text to decide whether
        /// SettingsChanged fires.
        /// </summary>
        private string? _currentSettingsContent;

        public AgentSettingsStore(ISettingsFileStore settingsFileStore, ILogger logger, string settingsFileName = "agent-configuration.json")
        {
            _settingsFileStore = settingsFileStore;
            _logger = logger;
            _settingsFileName = settingsFileName;
            // No handler can be attached during construction, so the events of this first load
            // reach none.
            Reload();
        }

        public void Reload()
        {
            string? json = null;
            try
            {
                // create it if it doesn't exist
                if (!_settingsFileStore.FileExists(_settingsFileName))
                {
                    // Seeds a missing file with default settings so the load below reads them
                    // back.
                    _settingsFileStore.SaveFile(_settingsFileName, JsonSerializer.Serialize(new AgentSettings(), _jsonSettings));
                }

                json = _settingsFileStore.LoadFile(_settingsFileName);
                // For empty content, defaults are saved over it and only SettingsReloaded fires;
                // the early return skips the API-key map rebuild, SettingsChanged and the stored
                // text.
                if (string.IsNullOrEmpty(json))
                {
                    _agentSettings = new AgentSettings();
                    AutoSaveChanges();
                    SettingsReloaded?.Invoke(this, EventArgs.Empty);
                    return;
                }
                // Property names match case-insensitively through _jsonSettings.
                _agentSettings = JsonSerializer.Deserialize<AgentSettings>(json, _jsonSettings);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Hopefully temporary - it's probably read-only. Try again later.
                _logger.LogException(ex);
                // Defaults are held in memory only and nothing is written; json stays null if the
                // failure came before the load, so a previously stored text counts as a change
                // below.
                _agentSettings = new AgentSettings();
            }
            catch (JsonException ex)
            {
                // Corrupt content, reset
                _agentSettings = new AgentSettings();
                // The corrupt text is overwritten with defaults, but json still holds it, so it
                // becomes _currentSettingsContent and the next Reload, reading the saved defaults,
                // reports a change again.
                AutoSaveChanges();
                _logger.LogException(ex);
            }
            UpdateApiKeyToProcessConfigurationMap();
            // Compares raw text, so a whitespace-only edit counts as a change; handlers run before
            // the stored text is updated.
            if (_currentSettingsContent != json)
            {
                SettingsChanged?.Invoke(this, EventArgs.Empty);
                _currentSettingsContent = json;
            }
            // Raised after every reload, changed or not, so listeners can refresh what they derive
            // from the settings.
            SettingsReloaded?.Invoke(this, EventArgs.Empty);
        }

        private void AutoSaveChanges()
        {
            SaveChanges();
        }

        /// <summary>
        /// Serialises the whole in-memory object over the file, so edits made to the file since the
        /// last Reload are lost.
        /// </summary>
        public void SaveChanges()
        {
            var json = JsonSerializer.Serialize(_agentSettings, _jsonSettings);
            _settingsFileStore.SaveFile(_settingsFileName, json);
        }

        /// <summary>
        /// Rebuilt from the full list each time. Entries without an API key are left out, and when
        /// a key is used twice the later entry wins; keys compare case-sensitively.
        /// </summary>
        private void UpdateApiKeyToProcessConfigurationMap()
        {
            _apiKeyToProcessConfigurationMap.Clear();
            foreach (var configuration in _agentSettings!.ProcessConfiguration)
            {
                if (!string.IsNullOrEmpty(configuration.ApiKey))
                {
                    _apiKeyToProcessConfigurationMap[configuration.ApiKey] = configuration;
                }
            }
        }

        /// <summary>
        /// Shared by every instance for both reading and writing.
        /// </summary>
        private static JsonSerializerOptions _jsonSettings = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly Dictionary<string, ProcessConfiguration> _apiKeyToProcessConfigurationMap = new Dictionary<string, ProcessConfiguration>();
        public Guid AgentId => _agentSettings!.AgentId;

        public string? DefaultApiKey
        {
            get => _agentSettings!.DefaultApiKey;
            set
            {
                // Reloads first so the save starts from the file's current content rather than a
                // stale copy; this raises the reload events before the trimmed key (" abc " →
                // "abc") is written.
                Reload();
                _agentSettings!.DefaultApiKey = value?.Trim();
                AutoSaveChanges();
            }
        }

        public IProcessConfiguration? GetConfiguration(string? identifier)
        {
            // Returns the first match across all process types; identifiers compare ordinally, and
            // a null identifier matches entries whose Identifier is null.
            return _agentSettings!.ProcessConfiguration.FirstOrDefault(c => c.Identifier == identifier);
        }

        public IProcessConfiguration? GetConfigurationByApiKey(string? apiKey)
        {
            // Uses the index built by UpdateApiKeyToProcessConfigurationMap instead of scanning
            // the list; a null key makes Dictionary.TryGetValue throw ArgumentNullException.
            _apiKeyToProcessConfigurationMap.TryGetValue(apiKey!, out var toReturn);
            return toReturn;
        }

        public IProcessConfiguration? GetConfiguration(ProcessType processType, string? identifier)
        {
            return _agentSettings!.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);
        }

        public IProcessConfiguration[] GetConfigurations(ProcessType processType)
        {
            // The array is new, but its elements are the stored objects, so changing one changes
            // what the next SaveChanges writes.
            return _agentSettings!.ProcessConfiguration.Where(c => c.ProcessType == processType).Cast<IProcessConfiguration>().ToArray();
        }

        public IProcessConfiguration[] GetAllConfigurations()
        {
            return _agentSettings!.ProcessConfiguration.Cast<IProcessConfiguration>().ToArray();
        }

        /// <summary>
        /// Removes every stored entry for the process and saves; false when there was none.
        /// </summary>
        public bool RemoveConfiguration(ProcessType processType, string? identifier)
        {
            // The API-key map is rebuilt so the removed entries' keys no longer resolve.
            var removed = _agentSettings!.ProcessConfiguration.RemoveAll(c => c.ProcessType == processType && c.Identifier == identifier) > 0;
            if (removed)
            {
                UpdateApiKeyToProcessConfigurationMap();
                AutoSaveChanges();
            }
            return removed;
        }

        public void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration)
        {
            // Matches on process type and identifier; a new entry takes Enabled from the incoming
            // configuration, while an existing one keeps its Enabled flag.
            var existingProcessConfiguration = _agentSettings!.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == configuration.Identifier);
            if (existingProcessConfiguration == null)
            {
                existingProcessConfiguration = new ProcessConfiguration
                {
                    ProcessType = processType,
                    Identifier = configuration.Identifier,
                    Enabled = configuration.IsEnabled
                 };
                _agentSettings.ProcessConfiguration.Add(existingProcessConfiguration);
            }

            // A null key keeps the stored key.
            if (configuration.ApiKey != null)
            {
                existingProcessConfiguration.ApiKey = configuration.ApiKey;
                UpdateApiKeyToProcessConfigurationMap();
            }

            // Startup period, debug mode and low-overhead mode are overwritten every time; nothing
            // is saved, so a caller must call SaveChanges to persist.
            existingProcessConfiguration.SetStartupPeriod(configuration.StartupPeriod);
            existingProcessConfiguration.SetDebugMode(configuration.DebugMode);
            existingProcessConfiguration.SetLowOverheadMode(configuration.LowOverheadMode);
        }

        public void SetSamplingConfiguration(IProcessConfiguration configuration, ISamplingSettings samplingSettings, IList<SamplingOverride> samplingOverrides)
        {
            // Passes the sampling method, the settings as JSON text and the overrides to the
            // configuration object; nothing is saved here.
            configuration.SetSamplingSettings(samplingSettings.SamplingMethod, samplingSettings.GetJsonSettings(), samplingOverrides);
        }

        public void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
        {
            configuration.SetLiveBlacklists(liveBlacklists);
        }

        public void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist)
        {
            configuration.SetUserDefinedBlacklist(userDefinedBlacklist);
        }

        public void SetEnabled(ProcessType processType, string? identifier, bool enabled)
        {
            var configuration = _agentSettings!.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);
            // An unknown process is ignored: no entry is created and nothing is saved.
            if (configuration == null)
            {
                return;
            }
            configuration.Enabled = enabled;
            AutoSaveChanges();
        }

        public void SetSuspendedStatus(ProcessType processType, string? identifier, bool suspended)
        {
            var configuration = _agentSettings!.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);
            if (configuration == null)
            {
                return;
            }
            configuration.Suspended = suspended;
            AutoSaveChanges();
        }

        /// <summary>
        /// An unknown process counts as not suspended.
        /// </summary>
        public bool IsSuspended(ProcessType processType, string? identifier)
        {
            var configuration = _agentSettings!.ProcessConfiguration.FirstOrDefault(c => c.ProcessType == processType && c.Identifier == identifier);
            if (configuration == null)
            {
                return false;
            }
            return configuration.Suspended;
        }

        public void ResetAgentId()
        {
            // A fresh random id, written to the file at once.
            _agentSettings!.AgentId = Guid.NewGuid();
            AutoSaveChanges();
        }
    }
}
