/*
 * Describes an agent and its host. SystemInformation starts as an empty dictionary rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Model;

public class AgentDetail
{
    public Guid Id { get; set; }

    public string RegistrationHash { get; set; }

    public string HostName { get; set; }

    public string HostIP { get; set; }

    public string HostTags { get; set; }

    public string AgentVersion { get; set; }

    public Dictionary<string, object> SystemInformation { get; set; } = [];
}
