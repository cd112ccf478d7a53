/*
 * Reads typed sampling settings by name; any setting may come back null.
 */
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers;

public interface ISamplingSettingsProvider
{
    DataSamplingMethod SamplingMethod { get; }
    T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct;
}
