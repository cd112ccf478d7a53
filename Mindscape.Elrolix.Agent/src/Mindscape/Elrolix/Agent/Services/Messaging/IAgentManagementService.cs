/*
 * Calls to the management service: check for pending messages, acknowledge a handled message, and
 * request an API key's application settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services.Messaging;

public interface IAgentManagementService
{
    Task<IList<AgentMessage>> CheckForMessages(CancellationToken token);
    Task<AgentSettingsResponse> RequestApplicationSettings(string apiKey, CancellationToken token);
    Task AcknowledgeMessage(AgentMessage message, CancellationToken token);
}
