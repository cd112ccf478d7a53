/*
 * LoadInfo loads instance metadata and GetInfo returns it.
 */
using Mindscape.Elrolix.Agent.Services.MetaData;

namespace Mindscape.Elrolix.Agent.Trace;

public interface IInstanceMetadataService
{
    InstanceMetadata GetInfo();
    void LoadInfo();
}
