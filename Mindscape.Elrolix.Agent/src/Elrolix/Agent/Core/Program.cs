/*
 * Builds and runs the agent as an ASP.NET Core web application. CreateApp registers the agent's
 * services, typed HTTP clients, receivers and three hosted services, then builds the app and maps
 * the status and app endpoints. It also resolves the management authorization once before
 * returning. Most registrations are factory lambdas that read IAgentConfiguration, so each setting
 * is read when its singleton is first resolved, not when it is registered. Interface registrations
 * often forward to a concrete singleton, so the interface and the class share one instance.
 */
using System.Net;
using Elrolix.Agent.Common.ProfilerConfiguration;
using Elrolix.Agent.Core.Endpoints;
using Elrolix.Agent.Core.Installer;
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Receivers;
using Elrolix.Agent.Core.Services;
using Elrolix.Agent.Core.Services.ApplicationManagement;
using Elrolix.Agent.Core.Services.Configuration.LocalProcess;
using Elrolix.Agent.Core.Services.Messaging;
using Elrolix.Agent.Core.Services.Runtime;
using Elrolix.Agent.Core.Statistics;
using Elrolix.Agent.Core.Trace.PostProcess;
using Elrolix.Agent.Core.Transmitters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Management;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Services.Messaging;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Elrolix.Agent.Core;

public static class Program
{
    /// <summary>
    /// RunAsync starts the hosted services and the Kestrel server and completes only when the host
    /// shuts down.
    /// </summary>
    public static Task Main(string[] args) => CreateApp(args).RunAsync();

    /// <summary>
    /// Builds the agent: the configuration comes from the Elrolix_ environment variables, the
    /// agent runs as hosted services (the receivers and AgentWorker), and the local endpoints
    /// listen on 127.0.0.1 at AgentManagementListeningPort.
    /// </summary>
    public static WebApplication CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseAgentConfiguration();
        var services = builder.Services;
        static IAgentConfiguration Config(IServiceProvider sp) => sp.GetRequiredService<IAgentConfiguration>();

        // The path settings are served by the same configuration instance, not by a separate
        // object.
        services.AddSingleton<IAgentPathConfiguration>(sp => Config(sp));
        // Kestrel listens only on the loopback address, so these endpoints cannot be reached from
        // other machines. The port is read when the server options are first built.
        services.AddOptions<KestrelServerOptions>().Configure<IAgentConfiguration>((kestrel, configuration) =>
            kestrel.Listen(IPAddress.Loopback, configuration.AgentManagementListeningPort));

        // The agent logger serves the classes that take the agent's own logging interface.
        services.AddSingleton<IAgentLogger>(sp => AgentWorker.GetLogger(Config(sp), sp.GetRequiredService<ILogger<AgentWorker>>()));
        // The agent's common logging interface forwards to the IAgentLogger singleton, so both
        // names resolve to one logger.
        services.AddSingleton<Mindscape.Elrolix.Agent.Common.Logging.ILogger>(sp => sp.GetRequiredService<IAgentLogger>());
        // The non-generic ILogger is Microsoft's (see the alias), created with the fixed category
        // "Elrolix.Agent".
        services.AddSingleton<ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("Elrolix.Agent"));

        // The concrete store is the single instance. The IAgentSettingsStore registration that
        // follows hands out the same object.
        services.AddSingleton(sp => new AgentSettingsStore(new SettingsFileStore(Config(sp).SettingsDirectoryPath), sp.GetRequiredService<IAgentLogger>()));
        services.AddSingleton<IAgentSettingsStore>(sp => sp.GetRequiredService<AgentSettingsStore>());
        // InAzure is evaluated when the configurator is first resolved.
        services.AddSingleton(sp => new ServerConfigurator(sp.GetRequiredService<IAgentLogger>(), sp.GetRequiredService<IAgentSettingsStore>(), Config(sp), AzureConfigurationHelper.InAzure));
        services.AddSingleton<IServerConfigurator>(sp => sp.GetRequiredService<ServerConfigurator>());
        services.AddSingleton<IInstallerOutcomeReader, InstallerOutcomeReader>();
        services.AddSingleton<ILocalManagementAuthorization>(sp => new LocalManagementAuthorization(Config(sp)));
        services.AddSingleton<IApplicationRuntimeInspector, ApplicationRuntimeInspector>();
        services.AddSingleton<IApplicationManagementTargetResolver, ApplicationManagementTargetResolver>();
        services.AddSingleton<IApplicationManagementService, ApplicationManagementService>();

        // The inbound and relay queues each take their own length limit from the configuration.
        services.AddSingleton(sp => new InboundTraceQueue(Config(sp).MaximumProcessingQueueLength));
        services.AddSingleton(sp => new RelayQueue(Config(sp).MaximumInternalQueueLength));
        services.AddSingleton<AgentStatistics>();
        services.AddSingleton<AgentStatisticsReporter>();
        services.AddSingleton<ProfiledApplicationMonitor>();
        services.AddSingleton<IAsyncCorrelationManager>(_ => new AsyncCorrelationManager());
        services.AddSingleton<ILocalProcessNameResolver, LocalProcessNameResolver>();

        // The API client's paths are relative to ApiEndpoint.
        services.AddHttpClient<ElrolixApiClient>((sp, client) => client.BaseAddress = new Uri(Config(sp).ApiEndpoint));
        // The Services. prefix resolves against this namespace to Elrolix.Agent.Core.Services.
        // This picks that IApiRequestHandler over any type of the same name in the imported
        // namespaces.
        services.AddSingleton<Services.IApiRequestHandler, ElrolixApiRequestHandler>();
        services.AddSingleton<IAgentManagementService, AgentManagementService>();
        services.AddSingleton<IApplicationSettingsCache, ApplicationSettingsCache>();
        services.AddSingleton<IApplicationSettingsManagementService, ApplicationSettingsManagementService>();
        // ActivatorUtilities fills the writer's other constructor parameters from the container
        // and supplies LiveBlacklistingEnabled as the extra argument.
        services.AddSingleton<IBlacklistFileWriter>(sp => ActivatorUtilities.CreateInstance<BlacklistFileWriterService>(sp, Config(sp).LiveBlacklistingEnabled));
        // These are registered as concrete classes because consumers such as AgentManagementWorker
        // take them by class. As singletons, the publisher of a context and the worker waiting for
        // it share one source.
        services.AddSingleton<DebugDataTransmitter>();
        services.AddSingleton<ApiMessageContextSource>();
        services.AddSingleton<AgentDebugContextSource>();

        // The metadata services read the endpoint set as their client's BaseAddress.
        // The Azure instance metadata service answers only requests carrying Metadata: true.
        services.AddHttpClient<AzureInstanceMetadataService>((sp, client) =>
        {
            client.BaseAddress = new Uri($"http://{Config(sp).AzureMetadataHost}/metadata/instance?api-version=2017-08-01");
            client.DefaultRequestHeaders.Add("Metadata", "true");
        });
        // The base address ends with a slash, so relative paths are resolved under meta-data/
        // rather than replacing its last segment.
        services.AddHttpClient<AWSInstanceMetadataService>((sp, client) =>
            client.BaseAddress = new Uri($"http://{Config(sp).AWSMetadataHost}/2016-09-02/meta-data/"));
        // Azure or standard behaviour is chosen once, at first resolution. AgentManagementWorker
        // reads SupportsDebugService from the chosen instance.
        services.AddSingleton<IAgentRuntimeEnvironment>(sp => AzureConfigurationHelper.InAzure
            ? ActivatorUtilities.CreateInstance<AzureAgentRuntimeEnvironment>(sp)
            : ActivatorUtilities.CreateInstance<StandardAgentRuntimeEnvironment>(sp));

        services.AddSingleton<AgentTraceRoutingFactory>();
        services.AddSingleton<AgentProcessingPipelineFactory>();

        // The receivers are plain singletons that TraceReceiverService takes through its
        // constructor. Each one runs only if the configuration selects it.
        services.AddSingleton<UdpReceiver>();
        services.AddSingleton<TcpReceiver>();
        services.AddSingleton<PipeReceiver>();
        services.AddSingleton<LocalFileReceiver>();
        // Hosted services start in registration order and stop in reverse. So trace receiving
        // starts before AgentWorker and AgentManagementWorker, and stops after them.
        services.AddHostedService<TraceReceiverService>();
        services.AddHostedService<AgentWorker>();
        services.AddHostedService<AgentManagementWorker>();

        // After Build the service collection can no longer change. The endpoints are mapped onto
        // the built app.
        var app = builder.Build();
        app.RegisterStatusEndpoints();
        app.RegisterAppEndpoints();
        // Writes the management token into the settings folder on the first start.
        app.Services.GetRequiredService<ILocalManagementAuthorization>();
        return app;
    }
}
