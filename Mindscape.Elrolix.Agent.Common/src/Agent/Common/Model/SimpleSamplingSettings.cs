/*
 * Simple sampling settings that keep SampleAmount traces out of each SampleBucketSize; only those
 * two numbers are written to JSON.
 */
using System.Diagnostics.CodeAnalysis;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class SimpleSamplingSettings : ISamplingSettings
{
  [JsonIgnore]
  public DataSamplingMethod SamplingMethod => DataSamplingMethod.Simple;
  public int SampleAmount { get; set; }
  public int SampleBucketSize { get; set; }

  [JsonIgnore]
  public string Description => $"Sample {SampleAmount} of every {SampleBucketSize} trace" + (SampleBucketSize > 1 ? "s" : null);

  [ExcludeFromCodeCoverage]
  public string? GetJsonSettings() => JsonConvert.SerializeObject(this);
}
