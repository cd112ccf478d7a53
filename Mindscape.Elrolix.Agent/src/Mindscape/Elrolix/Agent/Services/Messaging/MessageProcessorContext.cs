/*
 * Bundles the services that API message handling and its actions draw on. All of them are
 * nullable, but ApiMessageProcessor assumes the management service and the configuration are set.
 */
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Elrolix.Agent.Core.Statistics;

namespace Mindscape.Elrolix.Agent.Services.Messaging;

public class MessageProcessorContext
{
    public AgentStatistics? AgentStatistics { get; set; }
    public IAgentManagementService? AgentManagementService { get; set; }
    public IApplicationSettingsManagementService? ApplicationSettingsManagementService { get; set; }
    public IAgentConfiguration? AgentConfiguration { get; set; }
    public IDebugDataTransmitter? DebugDataTransmitter { get; set; }
}
