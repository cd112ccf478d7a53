using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers;

public interface IAgentSettingsStore
{
    #region Static Agent Settings (Serialized to single file)

    Guid AgentId { get; }
    string DefaultApiKey { get; set; }

    #endregion


    #region Dynamic API Key Settings (Serialized to individual files)

    /// <summary>
    /// Get settings for an API key - process type is not important
    /// </summary>
    /// <param name="identifier">The process identifier</param>
    /// <returns>The process configuration or null</returns>
    IProcessConfiguration GetConfiguration(string identifier);

    /// <summary>
    /// Get a configuration by API key
    /// </summary>
    /// <param name="apiKey">The API key to check</param>
    /// <returns>The process configuration or null</returns>
    IProcessConfiguration GetConfigurationByApiKey(string apiKey);

    /// <summary>
    /// Get settings by process information
    /// </summary>
    /// <param name="processType">The process type</param>
    /// <param name="identifier">The process identifier - usually os user name</param>
    /// <returns>The process configuration or null</returns>
    IProcessConfiguration GetConfiguration(ProcessType processType, string identifier);

    /// <summary>
    /// Gets all configurations for an application type
    /// </summary>
    /// <param name="processType">The proces type to check</param>
    /// <returns>A list of process configurations associated with a given process type</returns>
    IProcessConfiguration[] GetConfigurations(ProcessType processType);

    /// <summary>
    /// Gets all configurations for all process types
    /// </summary>
    /// <returns>A list of all process configurations</returns>
    IProcessConfiguration[] GetAllConfigurations();

    /// <summary>
    /// Returns false when nothing was removed.
    /// </summary>
    bool RemoveConfiguration(ProcessType processType, string identifier);

    void SetSamplingConfiguration(IProcessConfiguration configuration, ISamplingSettings samplingSettings, IList<SamplingOverride> samplingOverrides);
    void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

    void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist);

    void SetEnabled(ProcessType processType, string identifier, bool enabled);

    /// <summary>
    /// Reload all settings from disk
    /// </summary>
    void Reload();

    /// <summary>
    /// Save all changed settings to disk
    /// </summary>
    void SaveChanges();

    #endregion


    #region Events

    event EventHandler SettingsChanged;

    #endregion
}
