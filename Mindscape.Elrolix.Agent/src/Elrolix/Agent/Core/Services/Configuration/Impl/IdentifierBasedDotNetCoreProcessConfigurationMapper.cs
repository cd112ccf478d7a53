/*
 * Keeps a cache, keyed by process id, of running processes that load a .NET Core module, and maps
 * them to stored DotNetCore configurations whose identifier equals the process name. The cache is
 * rebuilt only when ProcessStarted is raised. MapToIdentifiedProcesses reads what the last rebuild
 * produced, so before the first event it finds no processes. Each rebuild keeps processes already
 * known under the same id and name, examines the others by scanning their modules, and remembers
 * names whose modules could not be read.
 */
using Mindscape.Elrolix.Agent.Common.Providers;
using Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.ComponentModel;
using System.Diagnostics;

namespace Elrolix.Agent.Core.Services.Configuration.Impl;

public class IdentifierBasedDotNetCoreProcessConfigurationMapper : ITypeAwareProcessConfigurationMapper, IProcessStartedListener
{
    /// <summary>
    /// Source of the process snapshot. The internal constructor lets another source be supplied,
    /// and the public one uses Process.GetProcesses.
    /// </summary>
    private readonly Func<Process[]> _getProcesses;

    public IdentifierBasedDotNetCoreProcessConfigurationMapper() : this(Process.GetProcesses) { }

    private Dictionary<int, string> _runningDotNetCoreProcessNames = new();
    /// <summary>
    /// Starts at MinValue, so the first rebuild examines every process whatever its start time.
    /// </summary>
    private DateTimeOffset _lastCacheRefreshTime = DateTimeOffset.MinValue;
    private readonly List<string> _accessDeniedProcessList = [];

    internal IdentifierBasedDotNetCoreProcessConfigurationMapper(Func<Process[]> getProcesses)
    {
        _getProcesses = getProcesses ?? throw new ArgumentNullException(nameof(getProcesses));
    }

    public void ProcessStarted(object? sender, EventArgs e)
    {
        try
        {
            // Any failure of a rebuild is swallowed so the event source never sees an exception.
            // The cache then keeps its previous contents, because the swap happens only at the
            // end.
            PopulateProcessCache();
        }
        catch (Exception)
        {
        }
    }

    private void PopulateProcessCache()
    {
        // A fresh dictionary is filled and assigned at the end, so exited processes drop out and
        // the previous dictionary is never modified in place.
        var dotNetCoreProcessNames = new Dictionary<int, string>();
        var processes = _getProcesses();

        foreach (var process in processes)
        {
            // A cached entry counts only if the id still carries the same name. A reused id with a
            // different name is examined again.
            if (_runningDotNetCoreProcessNames.TryGetValue(process.Id, out var processName) && processName == process.ProcessName)
            {
                // we already know about this process
                dotNetCoreProcessNames.Add(process.Id, process.ProcessName);
            }
            else
            {
                // Names that were once denied access are skipped for good, so every later process
                // with that name is never examined.
                if (_accessDeniedProcessList.Contains(process.ProcessName))
                {
                    continue;
                }
                try
                {
                    // don't check processes that existed before we last checked
                    if (process.StartTime < _lastCacheRefreshTime)
                    {
                        continue;
                    }
                    // The first module that IsDotNetCoreModule recognises is enough to record the
                    // process.
                    foreach (ProcessModule module in process.Modules)
                    {
                        if (ProcessHelpers.IsDotNetCoreModule(module.FileName))
                        {
                            dotNetCoreProcessNames.Add(process.Id, process.ProcessName);
                            break;
                        }
                    }
                }
                catch (Win32Exception ex) when (ex.NativeErrorCode == 5)
                {
                    // Only access denial counts here, and the name may be added
                    // more than once.
                    _accessDeniedProcessList.Add(process.ProcessName);
                }
                catch (Exception)
                {
                }
            }
        }
        _lastCacheRefreshTime = DateTimeOffset.UtcNow;
        _runningDotNetCoreProcessNames = dotNetCoreProcessNames;
    }

    public IDictionary<int, IProcessConfiguration> MapToIdentifiedProcesses(IAgentSettingsStore settingsStore)
    {
        var configs = settingsStore.GetConfigurations(SupportedProcessType);
        if (configs.Length == 0)
        {
            // Unlike the IIS and Windows mappers, this returns an empty dictionary rather than
            // null when nothing is configured.
            return new Dictionary<int, IProcessConfiguration>();
        }
        else
        { 
            var configuredProcesses = new Dictionary<int, IProcessConfiguration>();
            foreach (var dotNetCoreProcess in _runningDotNetCoreProcessNames)
            {
                // Matching ignores case, and the first configuration with that identifier wins.
                // Several processes with the same name all map to that one configuration.
                var matchingConfiguration = configs.FirstOrDefault(k => k.Identifier.Equals(dotNetCoreProcess.Value, StringComparison.OrdinalIgnoreCase));
                if (matchingConfiguration != null)
                {
                    configuredProcesses.Add(dotNetCoreProcess.Key, matchingConfiguration);
                }
            }
            return configuredProcesses;
        }
    }

    public ProcessType SupportedProcessType => ProcessType.DotNetCore;
}
