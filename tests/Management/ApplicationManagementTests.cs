/*
 * Exercises registering and unregistering an IIS application pool for profiling, both through the
 * HTTP /apps endpoints and through the service directly. The constructor writes an
 * applicationHost.config with one pool and one site into a temp folder and points APP_POOL_CONFIG
 * at it. Registration writes profiler environment variables into that file and a configuration
 * into the settings store; unregistering removes both. CoreClrInspector reports every process as
 * CoreClr, so the target resolver needs no running worker process. Because the test sets a process
 * environment variable, the class is in the process environment collection.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using Elrolix.Agent.Core.Endpoints;
using Elrolix.Agent.Core.Services.ApplicationManagement;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Management;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Xunit;

namespace Elrolix.Tests.Management;

/// <summary>
/// IIS runs on the stand-in: an applicationHost.config in a temp folder, named by APP_POOL_CONFIG,
/// with pool ShopPool (worker process 4242) serving site Shop.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public class ApplicationManagementTests : IDisposable
{
    /// <summary>
    /// The process id listed as the pool's worker process in the generated config; the service
    /// finds the pool from it.
    /// </summary>
    private const int WorkerProcessId = 4242;
    /// <summary>
    /// A key the endpoint accepts; it is sent as is and stored under the pool name.
    /// </summary>
    private const string ApiKey = "AAECAwQFBgcICQoLDA0ODw==";
    private readonly string _directory = Directory.CreateTempSubdirectory("elrolix-management-").FullName;
    private readonly string _applicationHostConfig;
    /// <summary>
    /// Only SettingsDirectoryPath is set, so the store, the token file and the configurator all
    /// share the temp folder.
    /// </summary>
    private readonly AgentConfiguration _configuration;
    private readonly AgentSettingsStore _store;

    // The worker process is not a real one, so its runtime is given.
    private sealed class CoreClrInspector : IApplicationRuntimeInspector
    {
        public IISProfilerRuntimeFamily Inspect(int processId, string expectedApplicationPool) => IISProfilerRuntimeFamily.CoreClr;
    }

    public ApplicationManagementTests()
    {
        _applicationHostConfig = Path.Combine(_directory, "applicationHost.config");
        File.WriteAllText(_applicationHostConfig, $"""
            <configuration><system.applicationHost>
              <applicationPools>
                <add name="ShopPool" managedRuntimeVersion="v4.0"><workerProcesses><add processId="{WorkerProcessId}" /></workerProcesses></add>
              </applicationPools>
              <sites><site name="Shop" id="1"><application path="/" applicationPool="ShopPool" /></site></sites>
            </system.applicationHost></configuration>
            """);
        // Points the configurator at the generated file; Dispose clears the variable again.
        Environment.SetEnvironmentVariable("APP_POOL_CONFIG", _applicationHostConfig);
        _configuration = new AgentConfiguration(new NameValueCollection { ["SettingsDirectoryPath"] = Path.Combine(_directory, "settings") });
        // Kept as a field so tests can read back what the service saved.
        _store = new AgentSettingsStore(new SettingsFileStore(_configuration.SettingsDirectoryPath), new NullAgentLogger());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APP_POOL_CONFIG", null);
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// Each call builds a new configurator and service over the same store and config file, so a
    /// service created after the file is edited works on the edited file.
    /// </summary>
    private ApplicationManagementService CreateService()
    {
        var configurator = new ServerConfigurator(new NullAgentLogger(), _store, _configuration);
        return new ApplicationManagementService(configurator, _store, new ApplicationManagementTargetResolver(configurator, new CoreClrInspector()));
    }

    /// <summary>
    /// Returns the value of the add element with this name under any environmentVariables element,
    /// or null when none exists; SingleOrDefault throws if the name appears twice.
    /// </summary>
    private string ProfilerVariable(string name) =>
        XDocument.Load(_applicationHostConfig).Descendants("environmentVariables").Elements("add")
            .Where(variable => (string)variable.Attribute("name") == name).Select(variable => (string)variable.Attribute("value")).SingleOrDefault();

    [Fact]
    public async Task AppsEndpointsNeedTheStoredTokenAndAValidKeyThenEnableAndDisableThePool()
    {
        var builder = WebApplication.CreateBuilder();
        // Only the app endpoints and the two singletons they use are wired up.
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<ILocalManagementAuthorization>(new LocalManagementAuthorization(_configuration));
        builder.Services.AddSingleton<IApplicationManagementService>(CreateService());
        await using var app = builder.Build();
        app.RegisterAppEndpoints();
        // Port 0 lets the system pick a free port; the client reads the bound address from
        // app.Urls after start.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // The token the agent wrote into its settings folder; a new authorization keeps it.
        var token = File.ReadAllText(Path.Combine(_configuration.SettingsDirectoryPath, LocalManagementAuthorization.TokenFileName));
        Assert.True(new LocalManagementAuthorization(_configuration).IsAuthorized(token));

        // Sends the credential in the X-Elrolix-Management-Token header and returns only the
        // status code.
        async Task<HttpStatusCode> Send(HttpMethod method, string path, string credential, object body = null)
        {
            using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
            request.Headers.Add("X-Elrolix-Management-Token", credential);
            return (await client.SendAsync(request)).StatusCode;
        }

        var register = new { ProcessId = WorkerProcessId, ApiKey, IgnoreMultiSiteAppPool = false, RecycleAppPool = false };
        // A wrong token is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, await Send(HttpMethod.Put, "/apps", "wrong", register));
        // The right token with a different key gets 400, and the config file gains no profiling
        // variable, as the next line checks.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(HttpMethod.Put, "/apps", token, register with { ApiKey = "c2hvcnQ=" }));
        Assert.Null(ProfilerVariable(ConfigurationProviderBase.CorEnableProfilingKeyName));

        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Put, "/apps", token, register));
        // After a successful PUT, the pool's environment has profiling switched on and the
        // profiler value set, and the store holds the key under IIS and the pool name.
        Assert.Equal("1", ProfilerVariable(ConfigurationProviderBase.CorEnableProfilingKeyName));
        Assert.Equal(ConfigurationProviderBase.CorProfilerValue, ProfilerVariable(ConfigurationProviderBase.CorProfilerKeyName));
        Assert.Equal(ApiKey, _store.GetConfiguration(Mindscape.Elrolix.APM.Messages.Binary.ProcessType.IIS, "ShopPool").ApiKey);

        // Unregistering names the worker process id in the path and is guarded by the same token.
        Assert.Equal(HttpStatusCode.Forbidden, await Send(HttpMethod.Delete, $"/apps/{WorkerProcessId}?recycleAppPool=false", "wrong"));
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Delete, $"/apps/{WorkerProcessId}?recycleAppPool=false", token));
        Assert.Null(ProfilerVariable(ConfigurationProviderBase.CorEnableProfilingKeyName));
        // After DELETE, the startup period variable is absent as well as the enable flag, and the
        // store entry is gone.
        Assert.Null(ProfilerVariable(ConfigurationProviderBase.ProfilerStartupPeriodKeyName));
        Assert.Null(_store.GetConfiguration(Mindscape.Elrolix.APM.Messages.Binary.ProcessType.IIS, "ShopPool"));
        await app.StopAsync();
    }

    [Fact]
    public void APoolSharedBySeveralSitesIsRegisteredOnlyWithConsent()
    {
        var config = File.ReadAllText(_applicationHostConfig);
        // A second site on ShopPool makes the pool shared by two sites.
        File.WriteAllText(_applicationHostConfig, config.Replace("</sites>",
            """<site name="Blog" id="2"><application path="/" applicationPool="ShopPool" /></site></sites>"""));
        var service = CreateService();

        // Without consent the call fails with Conflict and stores nothing; passing true then
        // registers the pool.
        Assert.Equal(ApplicationManagementFailure.Conflict, service.Register(WorkerProcessId, ApiKey, false).Failure);
        Assert.Null(_store.GetConfiguration(Mindscape.Elrolix.APM.Messages.Binary.ProcessType.IIS, "ShopPool"));
        Assert.True(service.Register(WorkerProcessId, ApiKey, true).Success);
    }
}
