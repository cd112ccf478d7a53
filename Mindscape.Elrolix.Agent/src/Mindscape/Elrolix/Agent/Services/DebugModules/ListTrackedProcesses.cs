/*
 * Groups active trace builders by process id and reports each process as JSON. Each entry holds
 * its builders' keys, summed active and total thread counts, the known methods when asked for, and
 * command counts sorted from highest to lowest. A process entry is created on the first builder
 * seen for that process, and later builders only add their key and counts.
 */
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.APM.Messages.Binary;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public class ListTrackedProcesses : IDebugModule
{
    public bool Handles(Uri uri)
    {
        return uri.AbsolutePath.ToLowerInvariant() == "/processes";
    }

    public string Handle(Uri uri, DebugContext context)
    {
        var allTraceInfo = new List<ActiveTraceProcessDetails>();

        // Any query containing the text includeMethods turns the method list on, whatever its
        // value; even ?includeMethods=false includes it.
        var includeMethods = uri.Query.Contains("includeMethods");
            
        try
        {
            // The traces are copied first, so the loop works on a snapshot.
            foreach (var kvp in context.TraceManager!.ActiveTraces.ToList())
            {
                var traceDetails = allTraceInfo.SingleOrDefault(r => r.ProcessId == kvp.Value.ProcessId);
                if (traceDetails == null)
                {
                    traceDetails = new ActiveTraceProcessDetails
                    {
                        ProcessId = kvp.Value.ProcessId
                    };
                    if (includeMethods)
                    {
                        traceDetails.KnownMethods = context.TraceManager.MethodCaches.ContainsKey(kvp.Value.ProcessId) ? context.TraceManager.MethodCaches[kvp.Value.ProcessId].MethodCache.GetAll() : [];
                    }

                    // Command counts come only from the concrete TraceManager; with any other
                    // implementation, CommandCounts stays null.
                    var commandCounter = context.TraceManager as TraceManager;
                    if (commandCounter != null && commandCounter.CommandCounters.ContainsKey(kvp.Value.ProcessId))
                    {
                        var tempCounts = new Dictionary<string, int>();
                        foreach (var commandKvp in commandCounter.CommandCounters[kvp.Value.ProcessId].ToList())
                        {
                            tempCounts.Add(commandKvp.Key.ToString(),commandKvp.Value);
                        }

                        var sorted = tempCounts.ToList();
                        sorted.Sort((kvp1, kvp2) => kvp2.Value.CompareTo(kvp1.Value));
                        traceDetails.CommandCounts = sorted.ToDictionary(ccKvp => ccKvp.Key, ccKvp => ccKvp.Value);
                    }

                    allTraceInfo.Add(traceDetails);
                }

                traceDetails.ActiveBuilders.Add(kvp.Key);
                // Null thread slots are excluded, and threads that are not finalized count as
                // active.
                traceDetails.ActiveThreadCount += kvp.Value.Threads.Where(t => t != null).Count(t => !t.Finalized);
                traceDetails.TotalThreadCount += kvp.Value.Threads.Where(t => t != null).Count();

            }

            return JsonConvert.SerializeObject(allTraceInfo, Formatting.Indented);
        }
        catch (InvalidOperationException)
        {
            return "Traces collection is currently in flux, try again";
        }
    }
}
