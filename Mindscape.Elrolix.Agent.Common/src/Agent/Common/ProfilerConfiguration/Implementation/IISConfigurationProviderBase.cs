/*
 * Builds the list of IIS application pool profiler configurations and handles suspend, resume and
 * recycle for them. LoadConfigurationData walks each pool that hosts at least one application. It
 * fills an IISApplicationConfiguration from the stored agent settings or, for pools not yet
 * stored, from values read out of IIS, and it persists newly found pools that are enabled.
 * Subclasses provide the IIS environment variable lookup and enablement check, plus Enable and
 * Disable, which Suspend and Resume call. GetAllConfigurations loads lazily only once; later
 * reloads need an explicit LoadConfigurationData call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Web.Administration;
using System.Net;
using UriBuilder = System.UriBuilder;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public abstract class IISConfigurationProviderBase : ConfigurationProviderBase
{
  protected readonly IAgentSettingsStore AgentSettingsStore;
  /// <summary>
  /// Cleared and rebuilt on every LoadConfigurationData call, so it reflects only the most recent
  /// load.
  /// </summary>
  protected readonly List<IISApplicationConfiguration> Configurations;
  protected readonly ILogger Logger;

  /// <summary>
  /// Set before loading begins, so EnsureConfigurationLoaded starts at most one load even if that
  /// load throws.
  /// </summary>
  private bool _hasConfigurationBeenLoaded;

  protected IISConfigurationProviderBase(ILogger logger, IAgentSettingsStore agentSettingsStore, bool inAzure = false) : base(inAzure)
  {
    AgentSettingsStore = agentSettingsStore;
    Logger = logger;
    Configurations = new List<IISApplicationConfiguration>();
  }

  /// <summary>
  /// Virtual so a subclass can supply its own ServerManager; each caller disposes the instance it
  /// receives.
  /// </summary>
  protected virtual ServerManager GetServerManager() => new();

  protected virtual bool IsApplicationHostConfigSpecified => false;

  public override void LoadConfigurationData(int? processId = null)
  {
    Configurations.Clear();

    using var localServer = GetServerManager();

    foreach (var applicationPool in localServer.ApplicationPools)
    {
      // By default a pool with no applications in any site is skipped and gets no configuration.
      if (!ShouldLoadApplicationPoolConfiguration(localServer, applicationPool))
        continue;

      var appPoolConfig = new IISApplicationConfiguration(applicationPool, IsApplicationHostConfigSpecified);
      // Counts applications across all sites; for example two sites that each have one application
      // in this pool give 2.
      appPoolConfig.ApplicationCount = localServer.Sites.Sum(site => site.Applications.Count(app => app.ApplicationPoolName == applicationPool.Name));

      var configurationNotCached = false;
      var agentConfig = AgentSettingsStore.GetConfiguration(ProcessType.AspNet, appPoolConfig.Identifier);
      if (agentConfig != null)
      {
        appPoolConfig.ApiKey = agentConfig.ApiKey;
        appPoolConfig.IsSuspended = agentConfig.Suspended;
        appPoolConfig.StartupPeriod = agentConfig.StartupPeriod;
        appPoolConfig.DebugMode = agentConfig.DebugModeEnabled;
        appPoolConfig.LowOverheadMode = agentConfig.LowOverheadModeEnabled;

        // When enablement is unknown it is read from IIS once and written to the store, so later
        // loads take the stored value.
        if (agentConfig.Enabled == null)
        {
          var isEnabled = IsEnabled(appPoolConfig);

          appPoolConfig.IsEnabled = isEnabled;
          AgentSettingsStore.SetEnabled(ProcessType.AspNet, appPoolConfig.Identifier, isEnabled);
        }
        else
        {
          appPoolConfig.IsEnabled = agentConfig.Enabled.Value;
        }
      }
      else
      {
        configurationNotCached = true;
        appPoolConfig.IsEnabled = IsEnabled(appPoolConfig);
        // A pool not yet stored takes its API key from its own IIS environment variable and falls
        // back to the store's default key.
        appPoolConfig.ApiKey = GetIISEnvironmentVariable(appPoolConfig, ProfilerApiKeyName) ?? AgentSettingsStore.DefaultApiKey;
        appPoolConfig.ProcessType = ProcessType.AspNet;
      }

      // agentConfig is null here for pools not yet stored, and the factory receives that null.
      appPoolConfig.SamplingSettings = SamplingSettingsFactory.GetInstance().GetSettings(agentConfig);

      // Only new pools that are enabled are saved. A new pool that is disabled is read from IIS
      // again on every load.
      if (configurationNotCached && appPoolConfig.IsEnabled)
      {
        AgentSettingsStore.SetConfiguration(ProcessType.AspNet, appPoolConfig);
        AgentSettingsStore.SaveChanges();
      }

      Configurations.Add(appPoolConfig);
    }
  }

  protected virtual bool ShouldLoadApplicationPoolConfiguration(ServerManager localServer, ApplicationPool applicationPool)
  {
    return AppPoolHasAnyApplications(localServer, applicationPool);
  }

  protected void EnsureConfigurationLoaded()
  {
    if (!_hasConfigurationBeenLoaded)
    {
      _hasConfigurationBeenLoaded = true;
      LoadConfigurationData();
    }
  }

  private bool AppPoolHasAnyApplications(ServerManager localServer, ApplicationPool applicationPool)
  {
    var appPoolHasAnyApplications = localServer.Sites.Any(site => site.Applications.Any(app => app.ApplicationPoolName == applicationPool.Name));
    return appPoolHasAnyApplications;
  }

  protected List<Uri> GetApplicationBindingUris(ServerManager localServer, ApplicationPool applicationPool)
  {
    var result = new List<Uri>();

    var sites = localServer.Sites
      .Where(site => site.Applications.Any(app => app.ApplicationPoolName == applicationPool.Name)).ToList();

    foreach (var binding in sites.SelectMany(s => s.Bindings))
    {
      // Bindings without an endpoint have no address or port to build a URI from, so they are
      // skipped.
      if (binding.EndPoint != null)
      {
        try
        {
          UriBuilder uriBuilder;
          if (!IPAddress.Any.Equals(binding.EndPoint.Address))
          {
            uriBuilder = new UriBuilder(binding.Protocol, binding.EndPoint.Address.ToString(), binding.EndPoint.Port);
          }
          else
          {
            uriBuilder = new UriBuilder(binding.Protocol, string.IsNullOrEmpty(binding.Host) ? "localhost" : binding.Host, binding.EndPoint.Port);
          }

          // IIS 7 sporadically duplicates its binding entries, so just weed out the duplicates here
          var u = uriBuilder.Uri;
          if (!result.Contains(u))
          {
            result.Add(u);
          }
        }
        catch (Exception)
        {
          // There was some perhaps weird binding, nevermind
        }
      }
    }

    return result;
  }

  public override IList<IProfilerConfiguration> GetAllConfigurations()
  {
    EnsureConfigurationLoaded();
    // Returns a new list, so callers cannot change the provider's internal Configurations.
    return Configurations.Cast<IProfilerConfiguration>().ToList();
  }

  public override bool Suspend(IProfilerConfiguration configuration)
  {
    // Only configurations that are currently enabled and modifiable can be suspended.
    if (!configuration.IsEnabled || !configuration.CanModify)
      return false;

    var result = Disable(configuration); // also saves changes
    // If Disable fails, the suspended flag is not set, so Resume will not act on this pool.
    if (!result) return false;
    AgentSettingsStore.SetSuspendedStatus(ProcessType.AspNet, configuration.Identifier, true);

    return true;
  }

  public override bool Resume(IProfilerConfiguration configuration)
  {
    // Resume acts only on pools the store marks as suspended; a pool that was disabled in some
    // other way is left alone.
    var result = AgentSettingsStore.IsSuspended(ProcessType.AspNet, configuration.Identifier);

    if (!result)
      return false;

    // If Enable fails, the pool stays marked as suspended.
    if (!Enable(configuration))
      return false;

    // Leave the "IsEnabled" flag untouched

    AgentSettingsStore.SetSuspendedStatus(ProcessType.AspNet, configuration.Identifier, false);

    return true;
  }

  public override bool Restart(IProfilerConfiguration configuration)
  {
    using var localServer = GetServerManager();

    // The pool is matched by comparing its name with the configuration's Identifier; a missing or
    // stopped pool is not recycled and the method returns false.
    var ap = localServer.ApplicationPools.FirstOrDefault(ap => ap.Name == configuration.Identifier);

    if (ap != null && ap.State == ObjectState.Started)
    {
      // Recycle is different from Stop/Start. It stops the worker process immediately but does not wait for 
      // requests to come back before starting a new process. It also causes the profiler to be reloaded
      var result = ap.Recycle();
      // Success means the pool reports Started or Starting after the recycle call.
      return (result == ObjectState.Started || result == ObjectState.Starting);
    }

    return false;
  }

  /// <summary>
  /// Returns the value of the named environment variable for the pool, or null when the variable is
  /// absent.
  /// </summary>
  protected abstract string GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName);
  /// <summary>
  /// Reports whether IIS already has profiling switched on for the pool; used when the store holds
  /// no enablement value.
  /// </summary>
  protected abstract bool IsEnabled(IISApplicationConfiguration appPoolConfig);
}
