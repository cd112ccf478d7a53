/*
 * Adapts the SimpleFileLogger base to IAgentLogger. Messages and the level go through the base.
 * Tags, custom data and the agent id are collected here and attached whenever an exception is
 * forwarded to the base.
 */
namespace Mindscape.Elrolix.Agent.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Mindscape.Elrolix.Agent.Common.Logging;

    public class FileAgentLogger : SimpleFileLogger, IAgentLogger
    {
        private readonly Dictionary<string, string> _customData;
        private readonly List<string> _tags;
        private string _agentId;

        public FileAgentLogger(string filename, LogLevel logLevel, string elrolixApiKey) : base(filename, logLevel, elrolixApiKey)
        {
            _customData = new Dictionary<string, string>();
            _tags = new List<string>();
        }

        public void AddTag(string tag)
        {
            if (!_tags.Contains(tag))
            {
                _tags.Add(tag);
            }
        }

        public void AddCustomData(string key, string value)
        {
            if (_customData.ContainsKey(key))
            {
                _customData[key] = value;
            }
            else
            {
                _customData.Add(key, value);
            }
        }

        public string AgentId
        {
            set
            {
                _agentId = value;
                // The agent id is also recorded as a tag; AddTag ignores duplicates.
                AddTag(value);
            }
        }

        public void Log(string key, LogLevel level, string message)
        {
            if (LogLevel >= level)
            {
                // The message is formatted as "[key] LEVEL: message" and written through the base
                // Log method.
                Log($"[{key}] {level.ToString().ToUpperInvariant()}: {message}");
            }
        }

        public override void LogException(Exception exception)
        {
            // There is no level check here, so every exception reaches the base together with the
            // collected tags, custom data and agent id.
            base.LogException(exception, _tags, _customData, _agentId);
        }

        /// <summary>
        /// This explicit implementation maps the interface property onto the base level. Changing
        /// it through IAgentLogger therefore changes the level that Log(key, level, message)
        /// compares against.
        /// </summary>
        LogLevel IAgentLogger.LogLevel
        {
            get { return base.LogLevel; }
            set { base.LogLevel = value; }
        }
    }
}
