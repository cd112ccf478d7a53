/*
 * A single sampling override, stored as a numeric Type and a JSON OverrideData string. Type 0
 * carries a URL and Type 1 a trace name; IsMatching compares that value with a trace's primary
 * HTTP URL or display name, ignoring case. GetSamplingSetting and SamplingMethod read the amount,
 * bucket size and interval option from the same JSON. DeserializeOverride parses OverrideData once
 * and caches the result, so later changes to OverrideData or Type are not picked up.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class SamplingOverride : ISamplingOverride, ISamplingSettingsProvider
{
  /// <summary>
  /// Holds the first object that parsed successfully. Because DeserializeOverride reads it back
  /// with `as T`, asking for the other subtype afterwards returns null.
  /// </summary>
  private object _overrideInstance;

  public int Type { get; set; }
  public string OverrideData { get; set; }

  public bool IsMatching(DetailsBundle trace)
  {
    // ReSharper disable once PossibleUnintendedReferenceComparison
    var urlTrace = trace.PrimaryTrace as HttpTraceDetails;
    // Url is null when the primary trace is not an HttpTraceDetails.
    var url = urlTrace?.Url;

    if (Type == 0)
    {
      var typedOverride = DeserializeOverride<SamplingOverrideByUrl>();
      if (typedOverride == null) return false;
      var overrideUrl = typedOverride.Url;
      return string.Equals(overrideUrl, url, StringComparison.OrdinalIgnoreCase);
    }
    if (Type == 1)
    {
      // Trace-name overrides apply only to traces with no URL, so an HTTP trace never matches a
      // Type 1 override.
      if (url != null) return false;

      var typedOverride = DeserializeOverride<SamplingOverrideByTraceName>();
      if (typedOverride == null) return false;
      var traceName = typedOverride.TraceName;
      var primaryTraceName = trace.PrimaryTrace.DisplayName;
      return string.Equals(traceName, primaryTraceName, StringComparison.OrdinalIgnoreCase);
    }
    return false;
  }

  public T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct
  {
    if (Type == 0 || Type == 1)
    {
      // Both subtypes derive from SamplingOverrideDto, so the shared amount, bucket and option
      // fields are read the same way for either Type.
      var settings = Type == 0 ? (SamplingOverrideDto) DeserializeOverride<SamplingOverrideByUrl>() : DeserializeOverride<SamplingOverrideByTraceName>();
      if (settings == null) return null;

      switch (settingName)
      {
        case SamplingSettingName.SampleAmount:
          return (T?) Convert.ChangeType(settings.SampleAmount, typeof(T));
        case SamplingSettingName.SampleBucketSize:
        // SampleIntervalAmount has no field of its own and reads SampleBucketSize, so one JSON
        // number serves as the simple bucket size and as the thumbprint interval amount.
        case SamplingSettingName.SampleIntervalAmount:
          return (T?) Convert.ChangeType(settings.SampleBucketSize, typeof(T));
        case SamplingSettingName.SampleIntervalOption:
          return (T?) Convert.ChangeType(settings.SampleOption, typeof(T));
      }
    }

    // Null is returned for an unknown Type, an unparseable OverrideData or a setting name not
    // handled above.
    return null;
  }

  [JsonIgnore]
  public DataSamplingMethod SamplingMethod
  {
    get
    {
      if (Type == 0 || Type == 1)
      {
        // Example: an override whose SampleOption is Traces yields Simple; Seconds, or no parsed
        // data (null), yields Thumbprint.
        var selectedOption = GetSamplingSetting<SamplingOption>(SamplingSettingName.SampleIntervalOption);
        if (selectedOption == SamplingOption.Traces)
          return DataSamplingMethod.Simple;

        return DataSamplingMethod.Thumbprint;
      }

      return DataSamplingMethod.None;
    }
  }

  private T DeserializeOverride<T>() where T : class
  {
    // Parsing is attempted only while nothing is cached and data exists. After a JsonException the
    // cache stays null, so each later call tries again.
    if (_overrideInstance == null && !string.IsNullOrEmpty(OverrideData))
    {
      try
      {
        _overrideInstance = JsonConvert.DeserializeObject<T>(OverrideData);
      }
      catch (JsonException)
      {
        _overrideInstance = null;
      }
    }

    return _overrideInstance as T;
  }

  /// <summary>
  /// Newtonsoft maps JSON keys onto these property names; keys missing from the JSON leave the
  /// values at their defaults of 0 and the enum's zero value.
  /// </summary>
  private class SamplingOverrideDto
  {
    public int SampleAmount { get; set; }
    public int SampleBucketSize { get; set; }
    public SamplingOption SampleOption { get; set; }
  }

  private class SamplingOverrideByUrl : SamplingOverrideDto
  {
    public string Url { get; set; }
  }

  private class SamplingOverrideByTraceName : SamplingOverrideDto
  {
    public string TraceName { get; set; }
  }
}
