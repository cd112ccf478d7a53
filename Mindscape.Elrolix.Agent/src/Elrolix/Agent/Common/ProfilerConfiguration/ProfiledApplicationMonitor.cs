/*
 * Tracks profiled processes by process id, each with the time it was last seen, in one concurrent
 * dictionary shared by every call. Touch either adds an entry and logs the start or refreshes
 * LastSeen on the existing entry. Remove drops an entry and logs it, or logs a warning if the id
 * is not tracked. FindTerminatedApplications only reports the ids not touched within ten minutes
 * and does not remove them, so they stay tracked until Remove is called for each one.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Common.ProfilerConfiguration;

public sealed class ProfiledApplicationMonitor(ILogger<ProfiledApplicationMonitor> logger)
{
    private readonly ConcurrentDictionary<int, MonitoredApplication> applications = new();
    private readonly TimeSpan applicationTerminationTime = TimeSpan.FromMinutes(10);

    public void Touch(int processId, string applicationName)
    {
        // ConcurrentDictionary may run the add factory more than once when threads race on the
        // same new id, so the start message can be logged more than once.
        applications.AddOrUpdate(
            processId,
            _ =>
            {
                logger.LogInformation("Started monitoring application {ApplicationName} with process id {ProcessId}",
                    applicationName, processId);
                return new MonitoredApplication(processId, applicationName, DateTimeOffset.UtcNow);
            },
            UpdateValueFactory);
    }

    /// <summary>
    /// Mutates and returns the stored instance, so the ApplicationName from the first Touch is kept
    /// even if a later Touch for the same id passes a different name.
    /// </summary>
    private MonitoredApplication UpdateValueFactory(int _, MonitoredApplication app)
    {
        app.LastSeen = DateTimeOffset.UtcNow;
        return app;
    }

    public void Remove(int processId)
    {
        if (applications.TryRemove(processId, out var app))
        {
            logger.LogInformation("Stopped monitoring application {ApplicationName} with process id {ProcessId}",
                app.ApplicationName, app.ProcessId);
            return;
        }

        logger.LogWarning("Failed to stop monitoring application with process id {ProcessId}", processId);
    }

    public int[] FindTerminatedApplications()
    {
        // With now at 12:00 the cutoff is 11:50, so an entry last seen at 11:49 is reported and
        // one seen exactly at 11:50 is not, because the test is strictly less than.
        var cutoff = DateTimeOffset.UtcNow - applicationTerminationTime;
        var toRemove = new List<int>();

        // Enumerating a ConcurrentDictionary does not lock it, so entries touched or removed
        // during the loop may or may not be seen.
        foreach (var kvp in applications)
        {
            if (kvp.Value.LastSeen < cutoff)
            {
                toRemove.Add(kvp.Key);
            }
        }

        return toRemove.ToArray();
    }

    public sealed class MonitoredApplication(int processId, string applicationName, DateTimeOffset lastSeen)
    {
        public int ProcessId { get; } = processId;
        public string ApplicationName { get; } = applicationName;
        public DateTimeOffset LastSeen { get; set; } = lastSeen;
    }
}
