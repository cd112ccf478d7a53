using System.Text;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public class DumpTrace : DebugModuleBase, IDebugModule
{
    private const string ID_KEY = "id";
    
    public bool Handles(Uri uri)
    {
        return uri.AbsolutePath.ToLowerInvariant() == "/trace/dump";
    }

    public string Handle(Uri uri, DebugContext context)
    {
        var queryDetails = GetQueryComponents(uri);
        if (!queryDetails.ContainsKey(ID_KEY)) return "Missing id parameter";

        try
        {
            // Keys are compared as text, so "05" does not match key 5.
            var selectedTrace = context.TraceManager!.ActiveTraces.SingleOrDefault(t => t.Key.ToString() == queryDetails[ID_KEY]);
            // A missing match yields the default pair, whose Value is null.
            if (selectedTrace.Equals(default(KeyValuePair<long, ITraceBuilder>))) return "No trace matching the key [" + queryDetails[ID_KEY] + "] was found";
            
            var result = new StringBuilder();
            // The list is copied before enumeration so indexes and the count stay consistent while the
            // output is built. A builder whose trace has completed holds a null entry, which is skipped.
            var allTraces = new List<ITraceDetails>(selectedTrace.Value.CurrentTraces.Where(t => t != null));
            for (var i = 0; i < allTraces.Count; i++)
            {
                var trace = allTraces[i];
                var wrapper = new DetailsBundle(trace);
                result.AppendLine($"Trace ({i+1} of {allTraces.Count}): {trace.Key}");
                result.AppendLine();
                result.AppendLine(JsonConvert.SerializeObject(BundleConverter.Convert(wrapper), Formatting.Indented));
                result.AppendLine();
                result.AppendLine();
            }

            return result.ToString();
        }
        catch (InvalidOperationException)
        {
            return "Active trace collection is in flux, try again";
        }
    }
}
