/*
 * Maps each agent message type to a factory that builds the matching action from the message, the
 * processor context and a logger. GetMessageAction looks up the type in a static table and throws
 * ArgumentOutOfRangeException for any type missing from it. Supporting a new message type
 * therefore means adding an entry here. BlacklistUpdate and SamplingSettingsUpdate both produce an
 * ApplicationSettingsUpdate wired to the same settings management service.
 */
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Services.Messaging.MessageActions;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Services.Messaging;

    public class AgentMessageFactory
    {
        /// <summary>
        /// The table is built once and only read afterwards, so concurrent lookups share it. Each
        /// entry takes only the context member its action needs, and the Shutdown entry ignores the
        /// context entirely.
        /// </summary>
        private static readonly IDictionary<MessageType,
            Func<AgentMessage, MessageProcessorContext, ILogger, IMessageAction>> AllMessageActions =
            new Dictionary<MessageType,
                Func<AgentMessage, MessageProcessorContext, ILogger, IMessageAction>>
            {
                {
                    MessageType.Stats,
                    (AgentMessage message, MessageProcessorContext context,
                        ILogger logger) =>
                        new AgentStats(message, context.AgentStatistics, logger)
                },
                {
                    MessageType.Shutdown,
                    (AgentMessage message, MessageProcessorContext context,
                        ILogger logger) => new ShutdownAgent(message, logger)},
                {
                    MessageType.BlacklistUpdate,
                    (AgentMessage message, MessageProcessorContext context,
                        ILogger logger) => new ApplicationSettingsUpdate(
                        message,
                        context.ApplicationSettingsManagementService,
                        logger)
                },
                {
                    MessageType.SamplingSettingsUpdate,
                    (AgentMessage message, MessageProcessorContext context,
                        ILogger logger) => new ApplicationSettingsUpdate(
                        message,
                        context.ApplicationSettingsManagementService,
                        logger)
                },
                {
                    MessageType.SetDebugDataFlag,
                    (AgentMessage message, MessageProcessorContext context,
                        ILogger logger) => new SetDebugDataFlag(
                        message,
                        context.DebugDataTransmitter,
                        logger)
                },
            };

        public static IMessageAction GetMessageAction(AgentMessage message, MessageProcessorContext context,
            ILogger logger)
        {
            // Checking first means an unknown type raises an exception naming the message argument
            // instead of a KeyNotFoundException.
            if (!AllMessageActions.ContainsKey(message.MessageType))
            {
                throw new ArgumentOutOfRangeException("message", "Unknown message.MessageType");
            }

            // A new action object is created on every call; nothing is reused between messages.
            return AllMessageActions[message.MessageType](message, context, logger);
        }
    }
