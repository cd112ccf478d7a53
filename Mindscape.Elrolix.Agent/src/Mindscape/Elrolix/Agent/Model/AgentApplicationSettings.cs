/*
 * Settings for one application: its sampling configuration and a list of strings.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Model;

public class AgentApplicationSettings
{
    public SamplingSettings Sampling { get; set; }

    public List<string> Blacklist { get; set; }
}
