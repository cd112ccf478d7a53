/*
 * Resolves a process id to its process name and caches the answer in a static dictionary shared by
 * all instances, so repeated ids are answered from the cache.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Elrolix.Agent.Core.Services.Configuration.LocalProcess;

public class LocalProcessNameResolver : ILocalProcessNameResolver
{
    private static readonly ConcurrentDictionary<int, string?> ProcessNameCache = new();

    public string? ResolveLocalProcessName(int processId)
    {
        try
        {
            // If GetProcessById throws, for example because the process has exited, nothing is
            // cached and null is returned, so a later call tries again.
            return ProcessNameCache.GetOrAdd(processId, key =>
            {
                var process = Process.GetProcessById(key);
                return process.ProcessName;
            });
        }
        catch (Exception)
        {
            return null;
        }
    }
}
