/*
 * A trace receiver offers an Execute run, packet and byte counters, and disposal.
 */
using System;

namespace Mindscape.Elrolix.Agent.Receivers
{
    public interface ITraceReceiver : IDisposable
    {
        void Execute();

        long PacketsReceived { get; }

        long BytesReceived { get; }
    }
}
