/*
 * Holds a single settable registration status value.
 */
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Model
{
    public class AgentRegistrationStatus
    {
        public RegistrationStatus Status { get; set; }
    }
}
