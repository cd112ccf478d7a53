using System;

namespace Mindscape.Elrolix.Agent.Common.Model;

/// <summary>
/// The delivery method for trace data.
/// The Profiler uses this as its primary method of getting trace data to the Agent.
/// </summary>
[Flags]
public enum NetworkTransmissionMode
{
    Invalid = 0,

    Udp = (1 << 0),
    Tcp = (1 << 1),
    File = (1 << 3)
}
