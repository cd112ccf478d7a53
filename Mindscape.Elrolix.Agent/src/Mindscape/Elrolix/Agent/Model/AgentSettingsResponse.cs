/*
 * Settings returned for the agent: settings for each application, keyed by string, plus custom
 * settings held as text.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Model;

public class AgentSettingsResponse
{
    public Dictionary<string, AgentApplicationSettings> ApplicationSettings { get; set; }

    public string CustomSettings {get;set;}
}
