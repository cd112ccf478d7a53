/*
 * Checks how the configuration builder turns environment variables into agent settings.
 * FakeEnvironment hands the builder a fixed dictionary instead of the process environment. Only
 * keys with the given prefix count, read with the prefix removed, and values that fail to parse
 * leave the default in place. The second test adds an Azure source before the environment. Azure
 * sets the transport and the settings path, and the environment value still wins for the log
 * directory.
 */
using System.Collections;
using System.Net;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Xunit;

namespace Elrolix.Tests.Common;

public class ConfigurationTests
{
    /// <summary>
    /// Lets each test decide exactly which variables the builder sees.
    /// </summary>
    private sealed class FakeEnvironment(IDictionary variables) : IEnvironment
    {
        public IDictionary GetEnvironmentVariables() => variables;
    }

    [Fact]
    public void PrefixedEnvironmentVariablesBecomeSettingsAndBadValuesFallBackToDefaults()
    {
        var environment = new FakeEnvironment(new Hashtable
        {
            ["Elrolix_ApiEndpoint"] = "http://127.0.0.1:5080",
            ["Elrolix_LogLevel"] = "Debug",
            ["Elrolix_TraceUdpListeningPort"] = "not a port",
            ["Elrolix_NetworkTransmissionMode"] = "Udp,NamedPipe,Bogus",
            ["ApiEndpoint"] = "http://127.0.0.2:1",
            ["Elrolix_CustomSettings"] = "DebugDataEnable;;Level=1;level=2;",
        });

        var configuration = new AgentConfigurationBuilder(environment).AddEnvironmentVariables("Elrolix_").Build();

        Assert.IsType<AgentConfiguration>(configuration);
        // The unprefixed ApiEndpoint entry is ignored; only the prefixed one is read.
        Assert.Equal("http://127.0.0.1:5080", configuration.ApiEndpoint);
        Assert.Equal(LogLevel.Debug, configuration.LogLevel);
        Assert.True(configuration.WriteSourceFiles); // forced on by the Debug level
        // "not a port" does not parse, so the port keeps the default asserted here.
        Assert.Equal(2799, configuration.TraceUdpListeningPort);
        Assert.Equal(IPAddress.Parse("239.100.15.215"), configuration.TraceUdpMulticastAddress);
        // The unknown "Bogus" member is dropped and the two known flags are combined with OR.
        Assert.Equal(NetworkTransmissionMode.Udp | NetworkTransmissionMode.NamedPipe, configuration.NetworkTransmissionMode);
        // Empty segments and a repeated key (the last value wins) are taken.
        Assert.True(configuration.HasCustomSetting("debugdataenable"));
        // Keys compare without regard to case, so "level=2" replaces "Level=1".
        Assert.Equal("2", configuration.GetCustomSetting("Level"));
    }

    [Fact]
    public void AzureOverrideGivesFileTransportUnderHomeAndEnvironmentStillWins()
    {
        var environment = new FakeEnvironment(new Hashtable { ["Elrolix_LogDirectoryPath"] = "/tmp/elrolix-logs" });

        var configuration = new AgentConfigurationBuilder(environment).AddAzure().AddEnvironmentVariables("Elrolix_").Build();

        Assert.IsType<AzureConfiguration>(configuration);
        Assert.Equal(NetworkTransmissionMode.File, configuration.NetworkTransmissionMode);
        // The environment source was added after AddAzure, and its log directory is the one kept.
        Assert.Equal("/tmp/elrolix-logs", configuration.LogDirectoryPath);
        Assert.Equal(Path.Combine(AzureConfigurationHelper.GetHomeDirectory(), "Elrolix", "AgentSettings"), configuration.SettingsDirectoryPath);
    }
}
