/*
 * Plain data object holding the agent's API endpoint (initially "Unknown") and its version.
 */
namespace Mindscape.Elrolix.Agent.Common.Agent
{
    public class AgentInformation
    {
        public AgentInformation()
        {
            ApiEndpoint = "Unknown";
        }

        public string ApiEndpoint { get; set; }
        public string Version { get; set; }
    }
}
