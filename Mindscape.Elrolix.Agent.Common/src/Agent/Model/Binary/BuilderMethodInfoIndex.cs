/*
 * Keeps method info per function id in a dictionary; the indexer only writes, so reads go through
 * ContainsKey and TryGetValue.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.Binary;

/// <summary>
/// A trace builder's methods by function id.
/// </summary>
public class BuilderMethodInfoIndex
{
    private readonly Dictionary<int, ProfiledMethodInfo> _methods = new();

    public ProfiledMethodInfo this[int functionId]
    {
        set => _methods[functionId] = value;
    }

    /// <summary>
    /// Throws on a function id that is already present, whereas the indexer replaces the entry.
    /// </summary>
    public void Add(int functionId, ProfiledMethodInfo info) => _methods.Add(functionId, info);

    public bool ContainsKey(int functionId) => _methods.ContainsKey(functionId);

    public bool TryGetValue(int functionId, out ProfiledMethodInfo info) => _methods.TryGetValue(functionId, out info);
}
