/*
 * Gives debug modules a helper that splits a URI's query into name/value pairs.
 */
namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public abstract class DebugModuleBase
{
    protected Dictionary<string, string> GetQueryComponents(Uri uri)
    {
        var result = new Dictionary<string, string>();
        if (string.IsNullOrEmpty(uri.Query)) return result;
        var pairs = uri.Query.Split('&');
        foreach (var pair in pairs)
        {
            var comps = pair.Split('=');
            // Only the first pair carries the '?' from Uri.Query, so it is stripped here.
            if (comps[0].StartsWith("?"))
            {
                comps[0] = comps[0].Substring(1);
            }
            // "?a=1&b" gives a="1" and b=""; values are not URL-decoded, and a repeated name makes
            // Add throw.
            if (comps.Length == 1)
            {
                result.Add(comps[0], string.Empty);
            }
            else
            {
                result.Add(comps[0], comps[1]);
            }
        }
        return result;
    }

}
