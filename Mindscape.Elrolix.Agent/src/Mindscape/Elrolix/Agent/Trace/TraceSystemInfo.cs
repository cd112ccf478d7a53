/*
 * Plain settable holder for a trace's host name, application pool name and instance metadata.
 */
using Mindscape.Elrolix.Agent.Services.MetaData;

namespace Mindscape.Elrolix.Agent.Trace;

public class TraceSystemInfo
{
    public string HostName { get; set; }

    public string ApplicationPoolName { get; set; }
    
    public InstanceMetadata InstanceMetadata { get; set; }
}
