/*
 * Per-API-key cache of application settings that lists the known keys and returns each key's
 * process configuration. Store takes settings with their update time and returns a bool, and
 * SettingsChanged signals changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services;

public interface IApplicationSettingsCache
{
    event EventHandler<ApplicationSettingsCacheChangedEventArgs> SettingsChanged;
    IReadOnlyCollection<string> ApiKeys { get; }

    IProcessConfiguration GetSamplingConfiguration(string apiKey);
    bool Store(string apiKey, AgentApplicationSettings settings, DateTimeOffset updatedAt);
}
