// Stand-in for Mindscape.Elrolix4Net (the vendor's error-reporting client, not on NuGet):
// ElrolixClient writes each exception it is asked to send to standard error instead of posting it
// to the vendor's service.
using System.Collections;

namespace Mindscape.Elrolix4Net;

public class ElrolixClient
{
    /// <summary>
    /// The key would select the vendor account; nothing is posted, so it is not used.
    /// </summary>
    public ElrolixClient(string? apiKey)
    {
    }

    public void Send(Exception exception) => Send(exception, null, null);

    public void Send(Exception exception, IList<string>? tags, IDictionary? userCustomData)
    {
        var error = Console.Error;
        error.WriteLine($"[Elrolix4Net] {exception}");
        if (tags is { Count: > 0 })
        {
            error.WriteLine($"  tags: {string.Join(", ", tags)}");
        }
        if (userCustomData is { Count: > 0 })
        {
            foreach (DictionaryEntry entry in userCustomData)
            {
                error.WriteLine($"  {entry.Key}: {entry.Value}");
            }
        }
    }
}
