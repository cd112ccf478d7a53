/*
 * Refreshes application settings when the API asks for it and copies the service's message into
 * the response.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services.Messaging.MessageActions;

public class ApplicationSettingsUpdate : ActionBase
{
    private readonly IApplicationSettingsManagementService _applicationSettingsManagementService;
    
    public ApplicationSettingsUpdate(AgentMessage agentMessage, IApplicationSettingsManagementService applicationSettingsManagementService, ILogger logger) : base(agentMessage, logger)
    {
        _applicationSettingsManagementService = applicationSettingsManagementService;
    }
    
    public override async Task<bool> Execute(CancellationToken token)
    {
        Logger.LogInformation("Received command to update application settings from the API");

        // A blank or whitespace ApplicationApiKey updates every application; otherwise only the
        // one with that key is updated. The first element of the returned pair is discarded, so
        // the action returns true whatever it holds.
        var (_, message) = string.IsNullOrWhiteSpace(AgentMessage.ApplicationApiKey) ? await _applicationSettingsManagementService.UpdateAll(token) : await _applicationSettingsManagementService.UpdateApplication(AgentMessage.ApplicationApiKey, token);

        AgentMessage.Response = message;

        return true;
    }
}
