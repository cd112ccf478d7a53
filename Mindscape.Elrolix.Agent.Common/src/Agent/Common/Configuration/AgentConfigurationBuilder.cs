/*
 * Gathers agent settings from several sources into one name-value collection, then builds the
 * configuration object. Every Add method writes into the same collection and returns the builder.
 * A later call therefore overwrites keys of the same name, so call order sets precedence. AddAzure
 * also flags that Build must produce an Azure configuration instead of the plain one.
 */
using System.Collections.Specialized;
using Mindscape.Elrolix.Agent.Common.Configuration.Overrides;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public class AgentConfigurationBuilder
    {
        private readonly IEnvironment _environment;
        private readonly NameValueCollection _configuration = new NameValueCollection();
        private string _apiKey;
        private bool _isAzure;

        public AgentConfigurationBuilder(IEnvironment environment)
        {
            _environment = environment;
        }

        public AgentConfigurationBuilder AddSettings(NameValueCollection settings)
        {
            // Copies every key, and a key already present is overwritten.
            foreach (string key in settings.Keys)
            {
                _configuration[key] = settings[key];
            }
            return this;
        }

        public AgentConfigurationBuilder AddEnvironmentVariables(params string[] environmentVariablePrefixes)
        {
            var environmentVariables = _environment.GetEnvironmentVariables();
            foreach (var key in environmentVariables.Keys)
            {
                var keyName = key.ToString();
                // Matching is case-sensitive. A variable that matches several prefixes is stored
                // once per match, each time under its own stripped name.
                foreach (var prefix in environmentVariablePrefixes)
                {
                    if (keyName.StartsWith(prefix))
                    {
                        // The prefix is removed: with prefix "Elrolix_", "Elrolix_LogLevel"
                        // becomes key "LogLevel".
                        var configurationKeyName = keyName.Substring(prefix.Length);
                        // A null variable value is stored as an empty string.
                        _configuration[configurationKeyName] = (environmentVariables[key] ?? "").ToString();
                    }
                }
            }
            return this;
        }

        public AgentConfigurationBuilder AddAzure()
        {
            _isAzure = true;
            return AddSettings(AzureOverride.GetSettings());
        }

        public AgentConfigurationBuilder AddApiKey(string apiKey)
        {
            // A null or empty argument leaves any earlier key in place rather than clearing it.
            if (!string.IsNullOrEmpty(apiKey))
            {
                _apiKey = apiKey;
            }
            return this;
        }

        public IAgentConfiguration Build()
        {
            // If no non-empty key was added, the configuration receives a null API key.
            return _isAzure
                ? new AzureConfiguration(_configuration, _apiKey)
                : new AgentConfiguration(_configuration, _apiKey);
        }
    }
}
