/*
 * Checks the order ProcessConfigurationService uses to pick a configuration for a profiled process
 * id: the stored configuration for the key the process reported, else a configuration built from
 * that key and the reported process type, else the configuration of the store's default key, else
 * null.
 */
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Services;

public class ProcessConfigurationServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("elrolix-process-configuration-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void AProcessGetsItsKeysStoredSettingsElseSettingsBuiltFromItsKeyElseTheDefaultKeysElseNone()
    {
        var store = new AgentSettingsStore(new SettingsFileStore(_directory), new NullAgentLogger());
        store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("shop") { ApiKey = "shop-key" });
        // This configuration is stored under default-key, which no process reports; it is returned
        // only once DefaultApiKey names it.
        store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("blog") { ApiKey = "default-key" });
        store.SaveChanges();
        // As the trace manager records each process's PROCESS_TYPE command; process 3 reported none.
        var service = new ProcessConfigurationService(store);
        service.SetProfilerProcessInfo(1, ProcessType.DotNetCore, "shop-key", null);
        // No configuration is stored for new-key, so one has to be built carrying this key and
        // process type.
        service.SetProfilerProcessInfo(2, ProcessType.AspNetCoreWorker, "new-key", null);

        Assert.Same(store.GetConfigurationByApiKey("shop-key"), service.GetConfigurationForProcess(1));
        var built = service.GetConfigurationForProcess(2);
        Assert.Equal(("new-key", ProcessType.AspNetCoreWorker), (built.ApiKey, built.ProcessType));
        // Process 3 never reported a key, and no default key is set yet.
        Assert.Null(service.GetConfigurationForProcess(3));

        store.DefaultApiKey = "default-key";
        Assert.Same(store.GetConfigurationByApiKey("default-key"), service.GetConfigurationForProcess(3));
    }
}
