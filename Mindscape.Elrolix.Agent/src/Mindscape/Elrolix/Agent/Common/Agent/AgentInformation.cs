using System.Net.Http;

namespace Mindscape.Elrolix.Agent.Common.Agent;

/// <summary>
/// ApiEndpoint starts as "Unknown" until it is set.
/// </summary>
public class AgentInformation
{
    public AgentInformation()
    {
        ApiEndpoint = "Unknown";
    }

    /// <summary>
    /// The Agent I/O endpoint we can connect to.
    /// </summary>
    public string ApiEndpoint { get; set; }

    /// <summary>
    /// The version of the agent.
    /// </summary>
    public string Version { get; set; }
}
