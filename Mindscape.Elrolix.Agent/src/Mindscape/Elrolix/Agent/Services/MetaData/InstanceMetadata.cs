using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Trace;

namespace Mindscape.Elrolix.Agent.Services.MetaData;

/// <summary>
/// Details of the cloud instance the agent runs on, as read by a metadata service. Every value is
/// optional; a missing one is null.
/// </summary>
public class InstanceMetadata : ITagPairSource
{
    public string InstanceId { get; set; }

    public string Name { get; set; }

    public string PublicIpAddress { get; set; }

    public string PrivateIpAddress { get; set; }

    public string Location { get; set; }

    public string ResourceGroupName { get; set; }

    /// <summary>
    /// The same tags for every process, since they describe the host; values that are not known
    /// are left out.
    /// </summary>
    public IDictionary<string, string> GetTagPairs(int processId)
    {
        var tags = new Dictionary<string, string>();

        AddTag(tags, nameof(InstanceId), InstanceId);
        AddTag(tags, "InstanceName", Name);
        AddTag(tags, nameof(PublicIpAddress), PublicIpAddress);
        AddTag(tags, nameof(PrivateIpAddress), PrivateIpAddress);
        AddTag(tags, nameof(Location), Location);
        AddTag(tags, nameof(ResourceGroupName), ResourceGroupName);

        return tags;
    }

    private static void AddTag(Dictionary<string, string> tags, string name, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            tags[name] = value;
        }
    }
}
