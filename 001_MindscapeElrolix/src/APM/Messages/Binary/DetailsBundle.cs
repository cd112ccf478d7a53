namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The unit of post-processing, sampling and sending: a primary trace, the traces of the threads
/// it started, and its process's details.
/// </summary>
public class DetailsBundle
{
    public DetailsBundle(ITraceDetails primary)
        : this(primary, new List<ITraceDetails>())
    {
    }

    public DetailsBundle(ITraceDetails primary, List<ITraceDetails> threads)
    {
        PrimaryTrace = primary;
        ThreadTraces = threads;
    }

    public ITraceDetails PrimaryTrace { get; private set; }

    public List<ITraceDetails> ThreadTraces { get; }

    /// <summary>
    /// The primary trace followed by the thread traces.
    /// </summary>
    public IEnumerable<ITraceDetails> Traces
    {
        get
        {
            if (PrimaryTrace != null)
            {
                yield return PrimaryTrace;
            }

            foreach (var thread in ThreadTraces)
            {
                yield return thread;
            }
        }
    }

    public string Key => PrimaryTrace?.Key;

    public int ProcessId => PrimaryTrace?.ProcessId ?? 0;

    public string ApiKey => PrimaryTrace?.ApiKey;

    public ProcessType ProcessType { get; set; }

    /// <summary>
    /// True when the primary trace ran inside a transaction the profiler marked.
    /// </summary>
    public bool IsTransactional => PrimaryTrace?.InTransaction == true;

    public Dictionary<string, string> Metadata { get; set; }

    public void SetPrimaryTrace(ITraceDetails trace)
    {
        PrimaryTrace = trace;
    }
}
