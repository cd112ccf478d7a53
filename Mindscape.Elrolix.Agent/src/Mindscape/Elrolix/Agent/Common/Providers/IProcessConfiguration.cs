/*
 * Per-process settings tied to an API key: enablement, startup period, debug mode, the sampling
 * method with its raw config and overrides, and blacklists. SetSamplingSettings replaces method,
 * config and overrides together, and SamplingSettingsAreEqual compares those with another
 * configuration.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers;

public interface IProcessConfiguration
{
    ProcessType ProcessType { get; set; }
    string Identifier { get; }
    string ApiKey { get; }
    /// <summary>
    /// Nullable, so a configuration can leave enablement unset.
    /// </summary>
    bool? Enabled { get; }

    int StartupPeriod { get; }

    bool DebugModeEnabled { get; }

    DataSamplingMethod SamplingMethod { get; }
    string SamplingConfig { get; }
    IList<SamplingOverride> SamplingOverrides { get; }

    IList<string> UserDefinedBlacklist { get; }

    IList<LiveBlacklistConfiguration> LiveBlacklists { get; }

    ISamplingSettingsProvider GetSamplingSettingsProvider();

    bool SamplingSettingsAreEqual(IProcessConfiguration other);

    void SetSamplingSettings(DataSamplingMethod samplingMethod, string samplingConfig, IList<SamplingOverride> samplingOverrides);

    void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

    void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist);
}
