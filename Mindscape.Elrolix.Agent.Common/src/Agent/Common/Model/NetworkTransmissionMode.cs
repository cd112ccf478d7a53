/*
 * Transport flags: each mode is a distinct bit so modes combine, with 0 meaning Invalid.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Model
{
    [Flags]
    public enum NetworkTransmissionMode : int
    {
        Invalid = 0,
        Udp = 1,
        Tcp = 2,
        NamedPipe = 4,
        File = 8
    }
}
