using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services;

/// <summary>
/// The application settings last fetched from the API, per API key. It serves the sampling
/// settings also for keys that have no configuration in the settings store, such as those of
/// processes using the default key.
/// </summary>
public class ApplicationSettingsCache : IApplicationSettingsCache
{
    private sealed record Entry(IProcessConfiguration SamplingConfiguration, DateTimeOffset UpdatedAt);

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public event EventHandler<ApplicationSettingsCacheChangedEventArgs> SettingsChanged;

    public IReadOnlyCollection<string> ApiKeys
    {
        get
        {
            lock (_entries)
            {
                return _entries.Keys.ToList();
            }
        }
    }

    /// <summary>
    /// Null for a key with no settings stored.
    /// </summary>
    public IProcessConfiguration GetSamplingConfiguration(string apiKey)
    {
        lock (_entries)
        {
            return _entries.TryGetValue(apiKey, out var entry) ? entry.SamplingConfiguration : null;
        }
    }

    /// <summary>
    /// Settings older than those already stored for the key are not stored, so a slow response
    /// cannot replace a newer one. Settings without sampling defaults give the key no sampling
    /// configuration.
    /// </summary>
    public bool Store(string apiKey, AgentApplicationSettings settings, DateTimeOffset updatedAt)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || settings == null)
        {
            return false;
        }

        ProcessConfiguration configuration = null;
        if (settings.Sampling?.DefaultSettings != null)
        {
            var samplingSettings = settings.Sampling.ToISamplingSettings();
            configuration = new ProcessConfiguration { ApiKey = apiKey };
            configuration.SetSamplingSettings(
                samplingSettings.SamplingMethod,
                samplingSettings.GetJsonSettings(),
                settings.Sampling.Overrides ?? new List<SamplingOverride>());
        }

        lock (_entries)
        {
            if (_entries.TryGetValue(apiKey, out var current) && current.UpdatedAt > updatedAt)
            {
                return false;
            }

            _entries[apiKey] = new Entry(configuration, updatedAt);
        }

        SettingsChanged?.Invoke(this, new ApplicationSettingsCacheChangedEventArgs(apiKey));
        return true;
    }
}
