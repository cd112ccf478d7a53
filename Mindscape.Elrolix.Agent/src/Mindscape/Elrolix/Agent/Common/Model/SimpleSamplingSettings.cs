using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace Mindscape.Elrolix.Agent.Common.Model
{
    /// <summary>
    /// Gives the sampling algorithm two numbers
    /// SampleAmount of every SampleBucketSize traces will get sent to the API
    /// </summary>
    public class SimpleSamplingSettings : ISamplingSettings
    {
        [JsonIgnore]
        public DataSamplingMethod SamplingMethod => DataSamplingMethod.Simple;

        public int SampleAmount { get; set; }

        public int SampleBucketSize { get; set; }

        [JsonIgnore]
        public string Description => $"Sample {SampleAmount} of every {SampleBucketSize} trace{(SampleBucketSize > 1 ? "s" : null)}";

        [ExcludeFromCodeCoverage]
        public string GetJsonSettings()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
