using System.Buffers.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// A batch packet: a 13-byte header (Int16 length, type, Int32 process id, UInt32 counter, Int16
/// command count) followed by CommandCount length-prefixed commands. See CommandParser for the
/// layout.
/// </summary>
public class BatchedCommand
{
    public const int HeaderSize = 13;

    /// <param name="payload">The whole batch packet, header included.</param>
    public BatchedCommand(ReadOnlyMemory<byte> payload)
    {
        if (payload.Length < HeaderSize)
        {
            throw new ArgumentException($"A batch needs a {HeaderSize}-byte header but was {payload.Length} bytes long", nameof(payload));
        }

        var header = payload.Span;
        Payload = payload;
        ProcessId = BinaryPrimitives.ReadInt32LittleEndian(header[3..]);
        Counter = BinaryPrimitives.ReadUInt32LittleEndian(header[7..]);
        CommandCount = BinaryPrimitives.ReadInt16LittleEndian(header[11..]);
    }

    /// <summary>
    /// The whole packet; the inner commands start at <see cref="HeaderSize"/>.
    /// </summary>
    public ReadOnlyMemory<byte> Payload { get; }

    public int ProcessId { get; }

    /// <summary>
    /// Per-process sequence number of the batch, starting at 1.
    /// </summary>
    public uint Counter { get; }

    public int CommandCount { get; }
}
