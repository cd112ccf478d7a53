/*
 * Checks the settings store that keeps per-process configurations and an agent id in a settings
 * directory. One test writes, reopens and removes a configuration; the other counts reload events.
 * Each test gets its own temp directory, and every store opened over it reads the same file, so a
 * second store acts as a later process.
 */
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Common;

public class AgentSettingsStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("elrolix-settings-").FullName;

    /// <summary>
    /// Builds a new store on each call over the same directory, with a logger at LogLevel.Nothing
    /// writing into that directory.
    /// </summary>
    private AgentSettingsStore OpenStore() =>
        new(new SettingsFileStore(_directory), new SimpleFileLogger(Path.Combine(_directory, "test.log"), LogLevel.Nothing, null));

    /// <summary>
    /// The recursive delete removes the settings file and the log file along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void SavedSettingsSurviveAReopenAndRemovalIsSaved()
    {
        var store = OpenStore();
        store.SetConfiguration(ProcessType.DotNetCore, new DotNetCoreConfiguration("shop") { ApiKey = "key1", IsEnabled = true, StartupPeriod = 30 });
        store.SaveChanges();

        // The settings file lives in the settings directory, not the current directory.
        var reopened = OpenStore();
        Assert.Equal(store.AgentId, reopened.AgentId);
        var saved = reopened.GetConfiguration(ProcessType.DotNetCore, "shop");
        Assert.NotNull(saved);
        Assert.Equal(30, saved.StartupPeriod);
        Assert.Same(saved, reopened.GetConfigurationByApiKey("key1"));

        Assert.True(reopened.RemoveConfiguration(ProcessType.DotNetCore, "shop"));
        // The second removal returns false because the entry is already gone.
        Assert.False(reopened.RemoveConfiguration(ProcessType.DotNetCore, "shop"));
        Assert.Null(reopened.GetConfigurationByApiKey("key1"));
        // A fresh store still lacks the entry, so the removal was persisted without another
        // SaveChanges call.
        Assert.Null(OpenStore().GetConfiguration(ProcessType.DotNetCore, "shop"));
    }

    [Fact]
    public void ReloadRaisesReloadedEveryTimeButChangedOnlyWhenTheFileChanged()
    {
        var store = OpenStore();
        int reloaded = 0, changed = 0;
        store.SettingsReloaded += (_, _) => reloaded++;
        store.SettingsChanged += (_, _) => changed++;

        store.Reload();
        // A second store over the same directory changes the agent id and writes the file, so only
        // the second Reload sees a change.
        OpenStore().ResetAgentId();
        store.Reload();

        Assert.Equal(2, reloaded);
        Assert.Equal(1, changed);
    }
}
