/*
 * Holds one process's agent settings: API key, enablement, suspension, startup period, debug and
 * low-overhead flags, sampling settings and two blacklists. The Set methods replace whole values.
 * SetSamplingSettings also drops the cached sampling settings provider, so the next
 * GetSamplingSettingsProvider call rebuilds it from the new method and config.
 * SamplingSettingsAreEqual compares the method, the raw config string and the overrides, matching
 * the overrides by OverrideData in any order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class ProcessConfiguration : IProcessConfiguration
{
  /// <summary>
  /// Null until GetSamplingSettingsProvider first runs. Assigning SamplingMethod or SamplingConfig
  /// directly does not clear it; only SetSamplingSettings does.
  /// </summary>
  private ISamplingSettingsProvider? _samplingSettingsProvider;

  /// <summary>
  /// Defaults are thumbprint sampling, a startup period of 60 and empty lists, so none of the list
  /// properties starts as null.
  /// </summary>
  public ProcessConfiguration()
  {
    SamplingMethod = DataSamplingMethod.Thumbprint;
    SamplingOverrides = new List<SamplingOverride>();
    StartupPeriod = 60;
    LiveBlacklists = new List<LiveBlacklistConfiguration>();
    UserDefinedBlacklist = new List<string>();
  }

  public ProcessType ProcessType { get; set; }
  public string? Identifier { get; set; }
  public string? ApiKey { get; set; }
  /// <summary>
  /// A null value means enablement is not yet known;
  /// IISConfigurationProviderBase.LoadConfigurationData works it out from IIS and writes it back to
  /// the store.
  /// </summary>
  public bool? Enabled { get; set; }
  public bool Suspended { get; set; }
  public int StartupPeriod { get; set; }
  public bool DebugModeEnabled { get; set; }
  public bool LowOverheadModeEnabled { get; set; }
  public DataSamplingMethod SamplingMethod { get; set; }
  public string? SamplingConfig { get; set; }
  public IList<SamplingOverride> SamplingOverrides { get; set; }
  public IList<string> UserDefinedBlacklist { get; set; }
  public IList<LiveBlacklistConfiguration> LiveBlacklists { get; set; }

  /// <summary>
  /// The provider is built from the method and config current at that time and cached. Calls to
  /// SetSamplingSettings discard it, so the next call rebuilds it.
  /// </summary>
  public ISamplingSettingsProvider GetSamplingSettingsProvider()
  {
    return _samplingSettingsProvider ??= new JsonSamplingSettingsProvider(SamplingMethod, SamplingConfig);
  }

  public bool SamplingSettingsAreEqual(IProcessConfiguration? other)
  {
    if (other == null)
      return false;

    // SamplingConfig is compared as raw text, so two configs that differ only in formatting count
    // as unequal.
    if (SamplingMethod != other.SamplingMethod
        || SamplingConfig != other.SamplingConfig)
    {
      return false;
    }

    return SamplingOverridesAreEqual(other);
  }

  public void SetSamplingSettings(DataSamplingMethod samplingMethod, string? samplingConfig, IList<SamplingOverride> samplingOverrides)
  {
    SamplingMethod = samplingMethod;
    SamplingConfig = samplingConfig;
    SamplingOverrides = samplingOverrides;
    _samplingSettingsProvider = null;
  }

  public void SetLiveBlacklists(IEnumerable<LiveBlacklistConfiguration> liveBlacklists)
  {
    // Copies the items into a new list, so later changes to the source sequence do not show up
    // here.
    LiveBlacklists = liveBlacklists.ToList();
  }

  public void SetUserDefinedBlacklist(IEnumerable<string> userDefinedBlacklist)
  {
    // OrderBy is a stable sort, so entries starting with '+' move to the front and both groups
    // keep their order; for example ["a","+b","c","+d"] becomes ["+b","+d","a","c"].
    UserDefinedBlacklist = userDefinedBlacklist.OrderBy(x => x[0] == '+' ? 0 : 1).ToList();
  }

  public void SetStartupPeriod(int startupPeriod)
  {
    StartupPeriod = startupPeriod;
  }

  public void SetDebugMode(bool enabled)
  {
    DebugModeEnabled = enabled;
  }

  public void SetLowOverheadMode(bool enabled)
  {
    LowOverheadModeEnabled = enabled;
  }

  private bool SamplingOverridesAreEqual(IProcessConfiguration other)
  {
    // A null list counts as empty, and both sides are sorted by OverrideData so order does not
    // matter; Type is not compared.
    var thisOverrides = (SamplingOverrides ?? new List<SamplingOverride>()).OrderBy(x => x.OverrideData).ToList();
    var otherOverrides = (other.SamplingOverrides ?? new List<SamplingOverride>()).OrderBy(x => x.OverrideData).ToList();

    if (thisOverrides.Count != otherOverrides.Count)
      return false;

    // After sorting, equal lists line up index by index; for example ["x","y"] and ["y","x"] both
    // become ["x","y"] and match.
    var count = thisOverrides.Count;
    for (var i = 0; i < count; i++)
    {
      if (thisOverrides[i].OverrideData != otherOverrides[i].OverrideData)
        return false;
    }

    return true;
  }
}
