/*
 * Switches CLR profiling on and off for an IIS application pool by editing that pool's
 * environmentVariables collection in the application host configuration through ServerManager.
 * Enable adds or overwrites the profiler variables, including the blacklist path, startup period,
 * debug options and 32/64-bit DLL paths, commits, then marks the pool enabled in the agent
 * settings store. Disable removes the same set and marks the pool disabled. IsEnabled treats a
 * pool as enabled only when three of those variables hold their expected values. All lookups go
 * through FindElement, which ignores case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Web.Administration;
using UriBuilder = System.UriBuilder;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class IISTenConfigurationProvider : IISConfigurationProviderBase
{
  /// <summary>
  /// Used to build the blacklist file path that Enable writes for the configuration's API key.
  /// </summary>
  private readonly IAgentPathConfiguration _agentConfiguration;

  public IISTenConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration) : base(logger, agentSettingsStore)
  {
    _agentConfiguration = agentConfiguration;
  }

  public override bool Enable(IProfilerConfiguration configuration)
  {
    using var localServer = GetServerManager();

    // IIS elements are found by the configuration's Name, while the settings store is keyed by its
    // Identifier.
    var environmentVariables = GetEnvironmentVariables(localServer, configuration.Name);

    SetEnvironmentVariable(environmentVariables, CorProfilerKeyName, CorProfilerValue);
    SetEnvironmentVariable(environmentVariables, ProfilerCompatibilityKeyName, ProfilerCompatibilityValue);
    // The value "1" is what IsEnabled checks for, along with the profiler and compatibility values
    // set above.
    SetEnvironmentVariable(environmentVariables, CorEnableProfilingKeyName, "1");
    SetEnvironmentVariable(environmentVariables, ProfilerBlacklistKeyName, BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, configuration.ApiKey));
    SetEnvironmentVariable(environmentVariables, ProfilerStartupPeriodKeyName, configuration.StartupPeriod.ToString());
    // The debug log level and multicast variables are written in both modes, so switching debug
    // off overwrites any earlier debug values.
    SetEnvironmentVariable(environmentVariables, ProfilerDebugLogLevelKeyName, configuration.DebugMode ? "Everything" : "Nothing");
    SetEnvironmentVariable(environmentVariables, ProfilerUseMulticastKeyName, configuration.DebugMode ? "1" : "0");

    var profilerX64Path = ProfilerLocator.DiscoverLatestProfilerX64DllPath(configuration.DebugMode, configuration.LowOverheadMode);
    // A DLL path variable is written only when a profiler DLL is found; otherwise any existing
    // value is left in place.
    if (profilerX64Path != null)
      SetEnvironmentVariable(environmentVariables, CorProfilerPath64KeyName, profilerX64Path);

    var profilerX86Path = ProfilerLocator.DiscoverLatestProfilerX86DllPath(configuration.DebugMode, configuration.LowOverheadMode);
    if (profilerX86Path != null)
      SetEnvironmentVariable(environmentVariables, CorProfilerPath32KeyName, profilerX86Path);

    // Nothing reaches IIS until CommitChanges runs; if it throws, the store is not marked enabled.
    localServer.CommitChanges();
    AgentSettingsStore.SetEnabled(ProcessType.AspNet, configuration.Identifier, true);

    return true;
  }

  public override bool Disable(IProfilerConfiguration configuration)
  {
    using var localServer = GetServerManager();

    var environmentVariables = GetEnvironmentVariables(localServer, configuration.Name);

    // Each variable Enable may write is removed; variables that are already absent are skipped by
    // RemoveEnvironmentVariable.
    RemoveEnvironmentVariable(environmentVariables, CorProfilerKeyName);
    RemoveEnvironmentVariable(environmentVariables, ProfilerCompatibilityKeyName);
    RemoveEnvironmentVariable(environmentVariables, CorEnableProfilingKeyName);
    RemoveEnvironmentVariable(environmentVariables, ProfilerBlacklistKeyName);
    RemoveEnvironmentVariable(environmentVariables, CorProfilerPath32KeyName);
    RemoveEnvironmentVariable(environmentVariables, CorProfilerPath64KeyName);
    RemoveEnvironmentVariable(environmentVariables, ProfilerStartupPeriodKeyName);
    RemoveEnvironmentVariable(environmentVariables, ProfilerDebugLogLevelKeyName);
    RemoveEnvironmentVariable(environmentVariables, ProfilerUseMulticastKeyName);

    localServer.CommitChanges();

    AgentSettingsStore.SetEnabled(ProcessType.AspNet, configuration.Identifier, false);

    return true;
  }

  internal static ConfigurationElementCollection GetEnvironmentVariables(ServerManager serverManager, string appPoolName)
  {
    // Walks system.applicationHost/applicationPools, finds the <add> element whose name matches
    // the pool, and returns its environmentVariables child collection.
    var config = serverManager.GetApplicationHostConfiguration();
    var appPoolSection = config.GetSection("system.applicationHost/applicationPools");
    var appPoolCollection = appPoolSection.GetCollection();
    var appPoolElement = FindElement(appPoolCollection, "add", "name", appPoolName);

    return appPoolElement.GetCollection("environmentVariables");
  }

  protected override string GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName)
  {
    using var localServer = GetServerManager();
    var environmentVariables = GetEnvironmentVariables(localServer, appPoolConfig.Name);

    var envVariableElement = FindElement(environmentVariables, "add", "name", envVariableName);

    // Returns null when the variable element is absent.
    return (string?) envVariableElement?.GetAttributeValue("value");
  }

  protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
  {
    using var localServer = GetServerManager();
    var environmentVariables = GetEnvironmentVariables(localServer, appPoolConfig.Name);

    var corEnableProfilingEnvVar = FindElement(environmentVariables, "add", "name", CorEnableProfilingKeyName);
    var corProfilerEnvVar = FindElement(environmentVariables, "add", "name", CorProfilerKeyName);
    var corProfilerCompatibilityEnvVar = FindElement(environmentVariables, "add", "name", ProfilerCompatibilityKeyName);

    // All three variables must exist. Their names are matched ignoring case, but their values are
    // compared exactly, so for example "1 " or a missing compatibility variable gives false.
    return corEnableProfilingEnvVar != null && ((string?) corEnableProfilingEnvVar.GetAttributeValue("value")) == "1" &&
           corProfilerEnvVar != null && ((string?) corProfilerEnvVar.GetAttributeValue("value")) == CorProfilerValue &&
           corProfilerCompatibilityEnvVar != null && ((string?) corProfilerCompatibilityEnvVar.GetAttributeValue("value")) == ProfilerCompatibilityValue;
  }

  /// <summary>
  /// Updates the value when the variable exists and otherwise adds a new &lt;add name value&gt;
  /// element, so a name is never added twice.
  /// </summary>
  private static void SetEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name, string value)
  {
    var envVariableElement = FindElement(environmentVariables, "add", "name", name);
    if (envVariableElement == null)
    {
      envVariableElement = environmentVariables.CreateElement("add");
      envVariableElement.SetAttributeValue("name", name);
      envVariableElement.SetAttributeValue("value", value);

      environmentVariables.Add(envVariableElement);
    }
    else
    {
      envVariableElement.SetAttributeValue("value", value);
    }
  }

  private static void RemoveEnvironmentVariable(ConfigurationElementCollection environmentVariables, string name)
  {
    var existingVariable = FindElement(environmentVariables, "add", "name", name);

    if (existingVariable != null)
      environmentVariables.Remove(existingVariable);
  }

  /// <summary>
  /// keyValues holds attribute name/value pairs, for example ("name", "DefaultAppPool"). The first
  /// element whose tag and every listed attribute match, ignoring case, is returned, or null when
  /// none match.
  /// </summary>
  internal static ConfigurationElement? FindElement(ConfigurationElementCollection collection, string elementTagName, params string[] keyValues)
  {
    foreach (var element in collection)
    {
      if (string.Equals(element.ElementTagName, elementTagName,
            StringComparison.OrdinalIgnoreCase))
      {
        var matches = true;

        // Steps two at a time: keyValues[i] is the attribute name and keyValues[i + 1] its
        // expected value.
        for (var i = 0; i < keyValues.Length; i += 2)
        {
          var o = element.GetAttributeValue(keyValues[i]);
          string? itemValue = null;
          if (o != null)
          {
            // A missing attribute stays null and matches only a null expected value.
            itemValue = o.ToString();
          }
          if (!string.Equals(itemValue, keyValues[i + 1],
                StringComparison.OrdinalIgnoreCase))
          {
            matches = false;
            break;
          }
        }
        if (matches)
        {
          return element;
        }
      }
    }
    return null;
  }
}
