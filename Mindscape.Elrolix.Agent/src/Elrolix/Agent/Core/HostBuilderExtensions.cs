using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Configuration;

namespace Elrolix.Agent.Core;

public static class HostBuilderExtensions
{
    /// <summary>
    /// Configures the Elrolix APM agent with an explicit API key using the standard .NET host builder pattern.
    /// </summary>
    /// <param name="hostBuilder">The host builder to configure.</param>
    /// <param name="elrolixClientApiKey">The Elrolix client API key, or null to leave it to the agent configuration.</param>
    /// <returns>The configured host builder.</returns>
    /// <example>
    /// <code>
    /// var builder = Host.CreateDefaultBuilder(args)
    ///     .UseAgentConfiguration("your-api-key");
    /// </code>
    /// </example>
    public static IHostBuilder UseAgentConfiguration(this IHostBuilder hostBuilder, string? elrolixClientApiKey = null)
    {
        // The configuration is built when services are configured, not when this method is called,
        // so it reflects the environment at host build time.
        hostBuilder.ConfigureServices((_, services) =>
            {
                var config = ConfigurationFactory.GetAgentConfiguration(elrolixClientApiKey);
                // Registered as a singleton, so all consumers share one configuration instance.
                services.AddSingleton<IAgentConfiguration>(config);
            }
        );
        
        return hostBuilder;
    }
}
