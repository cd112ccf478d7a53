using System.Text;

namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The unit of post-processing, sampling and sending: a primary trace, the traces of the threads
/// it started, and its process's details.
/// </summary>
public class DetailsBundle : ISerializableBundle
{
    private static readonly byte[] Magic = "NBDL"u8.ToArray();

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

    /// <summary>
    /// The bundle, its traces and its process details in the binary form of TraceDetailsWriter.
    /// </summary>
    public byte[] ToBytes()
    {
        var traces = Traces.ToList();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(Magic);
            writer.Write((byte)TraceDetailsWriter.FormatVersion);
            writer.Write((int)ProcessType);
            writer.Write(Metadata?.Count ?? -1);
            foreach (var entry in Metadata ?? [])
            {
                TraceDetailsWriter.WriteString(writer, entry.Key);
                TraceDetailsWriter.WriteString(writer, entry.Value);
            }

            writer.Write(PrimaryTrace != null);
            writer.Write(ThreadTraces.Count);
            foreach (var trace in traces)
            {
                TraceDetailsWriter.WriteHeader(writer, trace);
            }

            foreach (var trace in traces)
            {
                TraceDetailsWriter.WriteBody(writer, trace, traces);
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// The bundle ToBytes wrote, or null when the data is not one.
    /// </summary>
    public static DetailsBundle Parse(byte[] data)
    {
        if (data == null || data.Length < Magic.Length + 1 || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic) ||
            data[Magic.Length] != TraceDetailsWriter.FormatVersion)
        {
            return null;
        }

        try
        {
            using var reader = new BinaryReader(new MemoryStream(data, Magic.Length + 1, data.Length - Magic.Length - 1), Encoding.UTF8);
            var processType = (ProcessType)reader.ReadInt32();
            Dictionary<string, string> metadata = null;
            var metadataCount = reader.ReadInt32();
            if (metadataCount != -1)
            {
                metadata = new Dictionary<string, string>();
                for (var i = TraceDetailsReader.CheckCount(reader, metadataCount); i > 0; i--)
                {
                    metadata[TraceDetailsReader.ReadString(reader)] = TraceDetailsReader.ReadString(reader);
                }
            }

            var hasPrimary = reader.ReadBoolean();
            var traceCount = TraceDetailsReader.ReadCount(reader) + (hasPrimary ? 1 : 0);
            var traces = new List<ITraceDetails>();
            for (var i = 0; i < traceCount; i++)
            {
                traces.Add(TraceDetailsReader.ReadHeader(reader));
            }

            foreach (var trace in traces)
            {
                TraceDetailsReader.ReadBody(reader, (TraceDetails)trace, traces);
            }

            if (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                return null;
            }

            var threads = traces.Skip(hasPrimary ? 1 : 0).ToList();
            return new DetailsBundle(hasPrimary ? traces[0] : null, threads) { ProcessType = processType, Metadata = metadata };
        }
        catch (Exception)
        {
            // Never throws: data cut short, counts beyond the data, unknown kinds or tags and bad
            // versions or keys all mean the data is not a bundle.
            return null;
        }
    }
}
