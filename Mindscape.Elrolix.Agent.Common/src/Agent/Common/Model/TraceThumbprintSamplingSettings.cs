/*
 * Thumbprint sampling settings: a number of traces per interval, where the interval comes from an
 * amount and a seconds, minutes or hours option; only those three values are written to JSON.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Utilities;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class TraceThumbprintSamplingSettings : ISamplingSettings
{
  [JsonIgnore]
  public DataSamplingMethod SamplingMethod => DataSamplingMethod.Thumbprint;
  public int SampleAmount { get; set; }
  public int SampleIntervalAmount { get; set; }
  public SamplingOption SampleIntervalOption { get; set; }

  /// <summary>
  /// Any option other than Seconds or Hours is treated as minutes; for example Hours with amount 2
  /// gives a two-hour TimeSpan.
  /// </summary>
  [JsonIgnore]
  public TimeSpan Interval => SampleIntervalOption switch
  {
      SamplingOption.Seconds => TimeSpan.FromSeconds(SampleIntervalAmount),
      SamplingOption.Hours => TimeSpan.FromHours(SampleIntervalAmount),
      _ => TimeSpan.FromMinutes(SampleIntervalAmount)
  };

  [JsonIgnore]
  public string Description
  {
    get
    {
      // The enum name is lowercased and has its trailing 's' removed, then gets it back for
      // amounts above 1. Example: Minutes, amount 5, SampleAmount 2 gives "Sample 2 traces every 5
      // minutes per URL".
      var intervalSuffix = SampleIntervalOption.ToString().ToLowerInvariant().TrimEnd('s')
                           + (SampleIntervalAmount > 1 ? "s" : string.Empty);
      var traceSuffix = SampleAmount > 1 ? "traces" : "trace";
      return $"Sample {SampleAmount} {traceSuffix} every {SampleIntervalAmount} {intervalSuffix} per URL";
    }
  }

  [ExcludeFromCodeCoverage]
  public string? GetJsonSettings() => JsonConvert.SerializeObject(this);
}
