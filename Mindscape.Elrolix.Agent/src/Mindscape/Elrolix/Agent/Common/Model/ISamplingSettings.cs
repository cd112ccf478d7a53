/*
 * Common shape of sampling settings: method kind, readable description and JSON form.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public interface ISamplingSettings
    {
        DataSamplingMethod SamplingMethod { get; }
        string Description { get; }
        string GetJsonSettings();
    }
}
