/*
 * Polls the agent management service for API messages on a fixed interval and handles each message
 * as an action. The factory turns each message into an action, which is prepared, executed, and
 * rolled back if execution throws. The message is then acknowledged with whatever Response it
 * holds. Errors in a single poll or message are caught, so the loop keeps running until the token
 * is cancelled.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Services.Messaging;

public class ApiMessageProcessor
{
    private readonly IAgentManagementService _agentManagementService;
    private readonly ILogger<ApiMessageProcessor> _logger;
    private readonly MessageProcessorContext _context;
    private readonly IAgentConfiguration _configuration;
        
    public ApiMessageProcessor(MessageProcessorContext context, ILogger<ApiMessageProcessor> logger)
    {
        _agentManagementService = context.AgentManagementService!;
        _logger = logger;
        _context = context;
        _configuration = context.AgentConfiguration!;
    }

    public async Task Execute(CancellationToken token)
    {
        using var ticker = new PeriodicTimer(_configuration.PollForMessagesInterval);

        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once the token is cancelled,
            // and the outer catch absorbs it to end the loop quietly.
            while (await ticker.WaitForNextTickAsync(token))
            {
                try
                {
                    var messages = await _agentManagementService.CheckForMessages(token);

                    if (messages.Count > 0)
                    {
                        await ProcessMessages(messages, token);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to check for API messages");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // in the process of shutting down, just ignore
        }

        _logger.LogInformation("API message processor stopped");
    }

    private async Task ProcessMessages(IEnumerable<AgentMessage> messages, CancellationToken token)
    {
        foreach (var message in messages)
        {
            try
            {
                var action = AgentMessageFactory.GetMessageAction(message, _context, _logger);

                await ExecuteAction(action, token);
            }
            catch (Exception ex)
            {
                // Failures in building the action or in Prepare end up here and are reported in
                // the response; the message is still acknowledged below.
                message.Response = "Processing message failed with an error: " + ex.Message;
            }

            await _agentManagementService.AcknowledgeMessage(message, token);
        }
    }

    private async Task ExecuteAction(IMessageAction action, CancellationToken token)
    {
        // A false Prepare skips the action silently. Rollback runs only after Execute throws, and
        // a failed rollback is only logged.
        if (!action.Prepare()) return;

        try
        {
            await action.Execute(token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute API message action");

            try
            {
                _logger.LogInformation("Trying to roll back API message action");

                action.Rollback();
            }
            catch (Exception ex2)
            {
                _logger.LogError(ex2, "Failed to roll back API message action");
            }
        }
    }
}
