/*
 * Holds an Id, a settable integer State, and two lists of int and ulong values named Threads and
 * Tasks; the constructor creates both lists empty.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class AsyncStateCapture
{
    public AsyncStateCapture(ulong id, int state)
    {
        Id = id;
        State = state;
        Threads = new List<int>();
        Tasks = new List<ulong>();
    }

    public ulong Id { get; }

    public int State { get; set; }

    public List<int> Threads { get; }

    public List<ulong> Tasks { get; }
}
