using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Exposes the values from the SamplingConfig union
    /// </summary>
    public interface ISamplingSettingsProvider
    {
        DataSamplingMethod SamplingMethod { get; }

        /// <summary>
        /// Retrieve the update sampling setting
        /// </summary>
        /// <typeparam name="T">The value type</typeparam>
        /// <param name="settingName">The setting to retrieve</param>
        /// <returns>The value or null if it is not defined</returns>
        T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct;
    }
}
