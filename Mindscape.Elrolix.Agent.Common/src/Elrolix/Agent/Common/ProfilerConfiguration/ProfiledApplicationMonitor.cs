/*
 * Tracks processes that report to the profiler, keyed by process id, and works out which of them
 * have gone away. Touch registers a process the first time it is seen, probing its PID to record
 * whether it can be checked locally, and refreshes its last-seen time on later calls.
 * FindTerminatedApplications reports ids that have not been touched for ten minutes, and also
 * locally checkable ids whose process no longer exists. Removal is left to Remove. The shared
 * state is one concurrent dictionary, so these calls can interleave across threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Common.ProfilerConfiguration;

public sealed class ProfiledApplicationMonitor
{
    public sealed class MonitoredApplication
    {
        public MonitoredApplication(int processId, string applicationName, DateTimeOffset lastSeen, bool isExternal)
        {
            ProcessId = processId;
            ApplicationName = applicationName;
            LastSeen = lastSeen;
            IsExternal = isExternal;
        }

        public int ProcessId { get; }

        public string ApplicationName { get; }

        public DateTimeOffset LastSeen { get; set; }

        // Indicates this process was provided to us by an external system (e.g. the APM Azure Functions
        // instrumentation) and so we can't verify if the process still exists by its PID because we don't have permissions.
        public bool IsExternal { get; set; }
    }

    private readonly ILogger<ProfiledApplicationMonitor> logger;

    /// <summary>
    /// Keyed by PID. ConcurrentDictionary lets Touch and Remove run while
    /// FindTerminatedApplications is enumerating.
    /// </summary>
    private readonly ConcurrentDictionary<int, MonitoredApplication> applications = new ConcurrentDictionary<int, MonitoredApplication>();
    /// <summary>
    /// An entry that has not been touched for longer than this is reported as terminated, whether
    /// or not its PID still exists.
    /// </summary>
    private readonly TimeSpan applicationTerminationTime = TimeSpan.FromMinutes(10);

    public ProfiledApplicationMonitor(ILogger<ProfiledApplicationMonitor> logger)
    {
        this.logger = logger;
    }

    public void Touch(int processId, string applicationName)
    {
        // The add factory runs only for an unknown PID. Under contention AddOrUpdate may invoke it
        // more than once, so the start message can repeat.
        applications.AddOrUpdate(
            processId,
            _ =>
            {
                bool isExternal = false;
                // An ArgumentException here marks the entry as external, so later scans judge it
                // only by the timeout.
                try
                {
                    // check if we can access the PID
                    // this will throw an exception when this happens for instance for Azure functions
                    Process.GetProcessById(processId);
                }
                catch (ArgumentException)
                {
                    // it's external, e.g. we don't have permissions to query the process
                    isExternal = true;
                }
                logger.Log(LogLevel.Information, "Started monitoring application {ApplicationName} with process id {ProcessId}", applicationName, processId);
                return new MonitoredApplication(processId, applicationName, DateTimeOffset.UtcNow, isExternal);
            },
            UpdateValueFactory);

        // Updates change the existing entry in place, keeping its external flag and its name. A
        // different applicationName sent later for the same PID is ignored.
        MonitoredApplication UpdateValueFactory(int _, MonitoredApplication app)
        {
            app.LastSeen = DateTimeOffset.UtcNow;
            return app;
        }
    }

    public void Remove(int processId)
    {
        // An unknown id only produces a warning; nothing is thrown.
        if (applications.TryRemove(processId, out MonitoredApplication application))
        {
            logger.Log(LogLevel.Information, "Stopped monitoring application {ApplicationName} with process id {ProcessId}", application.ApplicationName, application.ProcessId);
        }
        else
        {
            logger.Log(LogLevel.Warning, "Failed to stop monitoring application with process id {ProcessId}", processId);
        }
    }

    public int[] FindTerminatedApplications()
    {
        // For example, at 12:30 UTC the cutoff is 12:20, so an entry last seen at 12:19 is
        // reported.
        var cutoff = DateTimeOffset.UtcNow - applicationTerminationTime;
        var list = new List<int>();

        foreach (KeyValuePair<int, MonitoredApplication> kvp in applications)
        {
            MonitoredApplication application = kvp.Value;
            // Stale entries are reported without probing their PID.
            if (application.LastSeen < cutoff)
            {
                list.Add(kvp.Key);
            }
            else if (!application.IsExternal)
            {
                // Only non-external entries are probed. If GetProcessById throws
                // ArgumentException, the PID is counted as gone.
                try
                {
                    Process.GetProcessById(kvp.Key);
                }
                catch (ArgumentException)
                {
                    list.Add(kvp.Key);
                }
            }
        }

        // Reported ids stay in the dictionary until Remove is called for them.
        return list.ToArray();
    }
}
