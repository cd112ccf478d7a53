/*
 * Stores profiled method info for lookup by function id or all at once.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Cache
{
    public interface IMethodInfoCache
    {
        void Add(ProfiledMethodInfo info);

        ProfiledMethodInfo? GetById(int functionId);

        List<ProfiledMethodInfo> GetAll();
    }
}
