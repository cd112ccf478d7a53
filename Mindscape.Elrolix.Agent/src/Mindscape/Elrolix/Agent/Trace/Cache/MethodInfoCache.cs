/*
 * Keeps profiled method descriptions keyed by function id in a plain dictionary with no locking.
 * Adding a description with an id already present replaces the earlier one, and null additions are
 * ignored.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Cache;

public class MethodInfoCache : IMethodInfoCache
{
    Dictionary<int, ProfiledMethodInfo> _cache = new Dictionary<int, ProfiledMethodInfo>();

    public void Add(ProfiledMethodInfo info)
    {
        if (info == null)
        {
            return;
        }

        _cache[info.FunctionId] = info;
    }

    public List<ProfiledMethodInfo> GetAll()
    {
        return _cache.Select(k => k.Value).ToList();
    }

    public ProfiledMethodInfo GetById(int functionId)
    {
        // An unknown id gives null rather than throwing.
        return _cache.TryGetValue(functionId, out ProfiledMethodInfo methodInfo) ? methodInfo : null;
    }
}
