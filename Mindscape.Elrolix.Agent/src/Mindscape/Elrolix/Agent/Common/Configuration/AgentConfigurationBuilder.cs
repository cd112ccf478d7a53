/*
 * Gathers agent settings into one shared name-value collection, then turns it into a configuration
 * object. The sources are explicit collections, Azure defaults and prefixed environment variables.
 * Each Add call writes into that collection and returns the same builder, so a key set by a later
 * call overwrites the same key from an earlier one, and the call order decides precedence.
 * AddAzure also sets a flag that makes Build return the Azure-specific configuration type.
 */
using System.Collections.Specialized;
using Mindscape.Elrolix.Agent.Common.Configuration.Overrides;

namespace Mindscape.Elrolix.Agent.Common.Configuration;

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
        foreach (string key in settings.Keys)
        {
            _configuration[key] = settings[key];
        }

        return this;
    }

    public AgentConfigurationBuilder AddEnvironmentVariables(params string[] environmentVariablePrefixes)
    {
        var environmentVariables = _environment.GetEnvironmentVariables();

        foreach (string environmentKey in environmentVariables.Keys)
        {
            for (int i = 0; i < environmentVariablePrefixes.Length; i++)
            {
                if (environmentKey.StartsWith(environmentVariablePrefixes[i]))
                {
                    // The matched prefix is stripped, so with prefix Elrolix_ a variable named
                    // Elrolix_LogLevel is stored under the key LogLevel.
                    string key = environmentKey.Substring(environmentVariablePrefixes[i].Length);
                    // A null variable value is stored as an empty string rather than null.
                    _configuration[key] = (environmentVariables[environmentKey] ?? "").ToString();
                }
            }
        }

        return this;
    }

    /// <summary>
    /// Used for adding in default settings for an Azure environment
    /// </summary>
    public AgentConfigurationBuilder AddAzure()
    {
        _isAzure = true;
        return AddSettings(AzureOverride.GetSettings());
    }

    public AgentConfigurationBuilder AddApiKey(string apiKey)
    {
        // A null or empty key is ignored and leaves any earlier key in place.
        if (!string.IsNullOrEmpty(apiKey))
        {
            _apiKey = apiKey;
        }

        return this;
    }

    public IAgentConfiguration Build()
    {
        if (!_isAzure)
        {
            return new AgentConfiguration(_configuration, _apiKey);
        }
        else
        {
            return new AzureConfiguration(_configuration, _apiKey);
        }
    }
}
