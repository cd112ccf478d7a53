/*
 * Replies that the agent will stop, then starts a ten-second timer whose Elapsed handler ends the
 * process with exit code 2.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services.Messaging.MessageActions;

public class ShutdownAgent : ActionBase
{
    public ShutdownAgent(AgentMessage agentMessage, ILogger logger) : base(agentMessage, logger) {}
    
    public override Task<bool> Execute(CancellationToken token)
    {
        Logger.LogInformation("Received command to shut down the agent from Elrolix, shutting down in 10 seconds");
            
        AgentMessage.Response = "Agent will shut down in 10 seconds.";
            
        var timer = new System.Timers.Timer(10000);
        timer.Elapsed += (sender, args) => 
        { 
            Environment.Exit(2);
        };
        // Execute returns at once, so ApiMessageProcessor can still acknowledge the message before
        // the process exits.
        timer.Start();
            
        return Task.FromResult(true);
    }
}
