/*
 * Answers an API message with the agent statistics serialized as JSON, refreshing them first so
 * the reply holds current values.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model;
using Newtonsoft.Json;
using Elrolix.Agent.Core.Statistics;

namespace Mindscape.Elrolix.Agent.Services.Messaging.MessageActions;

public class AgentStats : ActionBase
{
    private readonly AgentStatistics _statistics;
    
    public AgentStats(AgentMessage agentMessage, AgentStatistics statistics, ILogger logger) : base(agentMessage, logger)
    {
        _statistics = statistics;
    }
    
    public override Task<bool> Execute(CancellationToken token)
    {
        _statistics.Refresh();

        AgentMessage.Response = JsonConvert.SerializeObject(_statistics);
        
        // Completes synchronously; ApiMessageProcessor does not read the returned bool.
        return Task.FromResult(true);
    }
}
