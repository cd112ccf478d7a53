/*
 * Stored settings for one profiled process: identity, API key, enabled and suspended state,
 * startup period, and debug and low-overhead modes. It also holds sampling method, configuration
 * and overrides, and user-defined and live blacklists. Most state is read-only here and changes
 * through the Set methods.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public interface IProcessConfiguration
    {
        ProcessType ProcessType { get; set; }
        string Identifier { get; }
        string ApiKey { get; set; }
        /// <summary>
        /// Nullable, so a configuration can leave its enabled state unset rather than true or
        /// false.
        /// </summary>
        bool? Enabled { get; }
        bool Suspended { get; }
        int StartupPeriod { get; }
        bool DebugModeEnabled { get; }
        bool LowOverheadModeEnabled { get; }
        DataSamplingMethod SamplingMethod { get; }
        string SamplingConfig { get; }
        IList<SamplingOverride> SamplingOverrides { get; }
        IList<string> UserDefinedBlacklist { get; }
        IList<LiveBlacklistConfiguration> LiveBlacklists { get; }
        ISamplingSettingsProvider GetSamplingSettingsProvider();
        bool SamplingSettingsAreEqual(IProcessConfiguration other);

        void SetSamplingSettings(
            DataSamplingMethod samplingMethod,
            string samplingConfig,
            IList<SamplingOverride> samplingOverrides);

        void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists);

        void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist);

        void SetStartupPeriod(int startupPeriod);

        void SetDebugMode(bool enabled);
    }
}
