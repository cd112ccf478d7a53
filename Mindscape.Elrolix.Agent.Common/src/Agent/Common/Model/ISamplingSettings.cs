/*
 * A sampling method with a description and its settings returned as a string.
 */
namespace Mindscape.Elrolix.Agent.Common.Model;

public interface ISamplingSettings
{
    DataSamplingMethod SamplingMethod { get; }
    string Description { get; }
    string GetJsonSettings();
}
