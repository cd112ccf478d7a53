/*
 * Base class for API message actions: it keeps the message whose Response the action fills, plus a
 * logger. Prepare defaults to succeeding and Rollback to doing nothing.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services.Messaging.MessageActions;

public abstract class ActionBase : IMessageAction
{
    protected readonly AgentMessage AgentMessage;
    protected readonly ILogger Logger;

    protected ActionBase(AgentMessage agentMessage, ILogger logger)
    {
        AgentMessage = agentMessage;
        Logger = logger;
    }
        
    public virtual bool Prepare()
    {
        return true;
    }

    public abstract Task<bool> Execute(CancellationToken token);

    public virtual void Rollback()
    {
            
    }
}
