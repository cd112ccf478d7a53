/*
 * Serves one process's function call counters as indented JSON, sorted from most to fewest calls.
 * The process id is read from the path after the route prefix. Each function id is labelled with
 * the full method name from that process's method cache, or as unknown when there is no cache or
 * no match. A bad id and collections that change during enumeration come back as short messages
 * instead of exceptions.
 */
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public class DumpFunctionCounts : IDebugModule
{
    public bool Handles(Uri uri)
    {
        return uri.AbsolutePath.ToLowerInvariant().StartsWith("/process/functions/");
    }

    public string Handle(Uri uri, DebugContext context)
    {
        try
        {
            var traceManager = context.TraceManager;
            if (traceManager != null)
            {
                // The prefix "/process/functions/" is 19 characters long, so
                // "/process/functions/42" parses to 42; a non-numeric tail throws FormatException.
                var processId = int.Parse(uri.AbsolutePath[19..]);
                if (!traceManager.FunctionCounters.ContainsKey(processId)) return "Invalid process id specified";

                var initialResult = new Dictionary<string, int>();

                var methodCache = traceManager.MethodCaches.ContainsKey(processId) ? traceManager.MethodCaches[processId].MethodCache : null;
                foreach (var kvp in traceManager.FunctionCounters[processId].ToList())
                {
                    var method = methodCache?.GetById(kvp.Key);
                    var key = method == null ? $"Unknown method (#{kvp.Key})" : $"{method.FullName} (#{kvp.Key})";
                    initialResult.Add(key, kvp.Value);
                }
                    
                var sorted = initialResult.ToList();
                sorted.Sort((kvp1, kvp2) => kvp2.Value.CompareTo(kvp1.Value));
                var finalResult = sorted.ToDictionary((kvp) => kvp.Key, (kvp) => kvp.Value);
                return JsonConvert.SerializeObject(finalResult, Formatting.Indented);
            }
            return "Cannot handle this command as we are using a custom TraceManager implementation";
        }
        catch (FormatException)
        {
            return "Invalid process id specified";    
        }
        catch (InvalidOperationException)
        {
            return "Function or method collections are in flux, try again";
        }
    }
}
