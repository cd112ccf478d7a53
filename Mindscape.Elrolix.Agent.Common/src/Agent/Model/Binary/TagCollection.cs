namespace Mindscape.Elrolix.Agent.Model.Binary;

/// <summary>
/// A set of string tags on a trace or a call.
/// </summary>
public class TagCollection
{
    public HashSet<string> TagSet { get; } = new();

    public int Count => TagSet.Count;

    public void Add(string tag) => TagSet.Add(tag);

    public bool Contains(string tag) => TagSet.Contains(tag);
}
