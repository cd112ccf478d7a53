using System;
using System.Collections.Generic;
using Mindscape.Elrolix4Net;

namespace Mindscape.Elrolix.Agent.Common.Logging
{
    /// <summary>
    /// Base for agent loggers that report exceptions to Elrolix through the client library.
    /// </summary>
    public abstract class ElrolixClientLoggerBase
    {
        private readonly ElrolixClient _elrolixClient;

        protected ElrolixClientLoggerBase(string apiKey)
        {
            _elrolixClient = new ElrolixClient(apiKey);
        }

        public virtual void LogException(Exception exception)
        {
            _elrolixClient.Send(exception);
        }

        /// <summary>
        /// The agent id travels with the custom data; the caller's dictionary is not changed.
        /// </summary>
        public virtual void LogException(Exception exception, List<string> tags, Dictionary<string, string> customData, string agentId)
        {
            var data = customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(customData);
            if (agentId != null)
            {
                data["AgentId"] = agentId;
            }

            _elrolixClient.Send(exception, tags, data);
        }
    }
}
