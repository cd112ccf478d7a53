/*
 * Holds the agent's identifier, a fallback API key and the per-process configurations, which both
 * JSON libraries read and write under the name ApiKeyConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class AgentSettings
{
  public Guid AgentId { get; set; } = Guid.NewGuid();
  public string? DefaultApiKey { get; set; }

  [JsonProperty("ApiKeyConfiguration")]
  [JsonPropertyName("ApiKeyConfiguration")]
  public List<ProcessConfiguration> ProcessConfiguration { get; set; } = new();
}
