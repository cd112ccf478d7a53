/*
 * Shared base for the configuration providers. It holds the environment-variable names and values
 * that switch the CLR profiler on for .NET Framework (COR_*) and .NET Core (CORECLR_*) processes,
 * the agent's own PROTON_* keys, and a profiler locator built from the Azure flag. Derived
 * providers fill their list in LoadConfigurationData and return it from GetAllConfigurations. The
 * base GetConfiguration searches that list, so it finds nothing until a load has run. Enable,
 * Disable, Suspend, Resume and Restart are left to each provider, and the Supports flags report
 * which of them it honours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public abstract class ConfigurationProviderBase(bool inAzure = false) : IConfigurationProvider
{
    public const string CorEnableProfilingKeyName = "COR_ENABLE_PROFILING";
    public const string CorProfilerKeyName = "COR_PROFILER";
    public const string CorProfilerValue = "{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
    public const string CorProfilerPath32KeyName = "COR_PROFILER_PATH_32";
    public const string CorProfilerPath64KeyName = "COR_PROFILER_PATH_64";
    public const string CoreClrEnableProfilingKeyName = "CORECLR_ENABLE_PROFILING";
    public const string CoreClrProfilerKeyName = "CORECLR_PROFILER";
    public const string CoreClrProfilerPath32KeyName = "CORECLR_PROFILER_PATH_32";
    public const string CoreClrProfilerPath64KeyName = "CORECLR_PROFILER_PATH_64";
    /// <summary>
    /// Runtime setting that, with the value EnableV2Profiler, lets a profiler written for the older
    /// profiling API load into a v4 runtime.
    /// </summary>
    public const string ProfilerCompatibilityKeyName = "COMPLUS_ProfAPI_ProfilerCompatibilitySetting";
    public const string ProfilerCompatibilityValue = "EnableV2Profiler";

    public const string ProfilerBlacklistKeyName = "PROTON_USER_OVERRIDES_FILE";
    public const string ProfilerDebugLogLevelKeyName = "PROTON_DEBUG_LOGLEVEL";
    public const string ProfilerStartupPeriodKeyName = "PROTON_STARTUP_PERIOD";
    public const string ProfilerUseMulticastKeyName = "PROTON_USE_MULTICAST";
    public const string ProfilerNetworkModeKeyName = "PROTON_NETWORK_MODE";
    public const string ProfilerFileIPCFolderKeyName = "PROTON_FILE_IPC_FOLDER";
    public const string ProfilerApiKeyName = "PROTON_API_KEY";

    /// <summary>
    /// The primary-constructor argument inAzure goes straight to the locator; nothing else in the
    /// base keeps it.
    /// </summary>
    protected readonly global::Elrolix.Agent.Common.ProfilerConfiguration.ProfilerLocator ProfilerLocator = new global::Elrolix.Agent.Common.ProfilerConfiguration.ProfilerLocator(inAzure);

    public abstract void LoadConfigurationData(int? processId = null);
    public abstract IList<IProfilerConfiguration> GetAllConfigurations();

    public virtual IProfilerConfiguration GetConfiguration(string identifier)
    {
        // Ordinal, case-sensitive match on Identifier, returning the first hit. When two entries
        // share an identifier, the later one can't be reached here. Returns null when nothing
        // matches.
        return GetAllConfigurations().FirstOrDefault(c => c.Identifier.Equals(identifier));
    }

    public abstract bool Enable(IProfilerConfiguration configuration);

    public abstract bool Disable(IProfilerConfiguration configuration);

    public abstract bool Suspend(IProfilerConfiguration configuration);

    public abstract bool Resume(IProfilerConfiguration configuration);

    public abstract bool Restart(IProfilerConfiguration configuration);

    /// <summary>
    /// These defaults claim every operation; the .NET Core provider overrides the suspend/resume
    /// and restart flags to false.
    /// </summary>
    public virtual bool SupportsEnableDisable => true;

    public virtual bool SupportsSuspendResume => true;

    public virtual bool SupportsRestart => true;
}
