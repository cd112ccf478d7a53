/*
 * Fixed settings for no sampling, with no JSON settings; Overrides returns a new empty list on
 * every read, so anything added to it is lost.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Utilities;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class NoSamplingSettings : ISamplingSettings
{
  public DataSamplingMethod SamplingMethod => DataSamplingMethod.None;
  public IList<ISamplingOverride> Overrides => new List<ISamplingOverride>();
  public string Description => "Sample all traces";

  public string? GetJsonSettings() => null;
}
