/*
 * Lists every active trace builder as JSON, with its key, runtime type name, finalized flag and
 * per-thread summaries. Null thread slots are skipped in the counts and the thread list alike, so
 * TotalThreadCount matches the number of listed threads.
 */
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public class ListActiveTraces : IDebugModule
{
    public bool Handles(Uri uri)
    {
        return uri.AbsolutePath.ToLowerInvariant() == "/traces/list";
    }

    public string Handle(Uri uri, DebugContext context)
    {
        try
        {
            var results = context.TraceManager!.ActiveTraces.Select(kvp => new ActiveTraceEntry
            {
                Key = kvp.Key,
                Type = kvp.Value.GetType().Name,
                Finalized = kvp.Value.Finalized,
                ActiveThreadCount = kvp.Value.Threads.Where(t => t != null).Count(t => !t.Finalized),
                TotalThreadCount = kvp.Value.Threads.Where(t => t != null).Count(),
                Threads = kvp.Value.Threads.Where(t => t != null).Select(t => new ActiveTraceThreadDetails(t!)).ToList()
            }).ToList();

            return JsonConvert.SerializeObject(results, Formatting.Indented);
        }
        catch (InvalidOperationException)
        {
            // A change to the traces while they are being enumerated is reported with this message
            // rather than thrown.
            return "Active trace collection is in flux, try again";
        }
    }
}
