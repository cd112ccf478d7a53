// Stand-in for K4os.Compression.LZ4.Legacy (not served on NuGet): LZ4Legacy.Decode reads the legacy
// LZ4 chunk stream of the old lz4net stream format and decodes its blocks with the served
// K4os.Compression.LZ4 LZ4Codec. Each chunk is: varint flags (bit 0 set = compressed), varint
// original length, varint compressed length when compressed, then the chunk's bytes (stored as they
// are when not compressed). Varints are 7 bits a byte, low group first, high bit set on all but the
// last byte. The stream ends cleanly only between chunks.
using K4os.Compression.LZ4;

namespace K4os.Compression.LZ4.Legacy;

public static class LZ4Legacy
{
    public static Stream Decode(Stream input, bool leaveOpen) => new LZ4LegacyDecoderStream(input, leaveOpen);
}

internal sealed class LZ4LegacyDecoderStream : Stream
{
    private const int CompressedFlag = 1;

    private readonly Stream _input;
    private readonly bool _leaveOpen;
    private byte[] _chunk = [];
    private int _chunkOffset;

    public LZ4LegacyDecoderStream(Stream input, bool leaveOpen)
    {
        _input = input;
        _leaveOpen = leaveOpen;
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.IsEmpty)
        {
            return 0;
        }

        while (_chunkOffset == _chunk.Length)
        {
            if (!ReadChunk())
            {
                return 0;
            }
        }

        var count = Math.Min(buffer.Length, _chunk.Length - _chunkOffset);
        _chunk.AsSpan(_chunkOffset, count).CopyTo(buffer);
        _chunkOffset += count;
        return count;
    }

    private bool ReadChunk()
    {
        if (!TryReadVarInt(out var flags, atChunkStart: true))
        {
            return false;
        }

        TryReadVarInt(out var originalLength, atChunkStart: false);
        var chunk = new byte[originalLength];
        if ((flags & CompressedFlag) == 0)
        {
            _input.ReadExactly(chunk);
        }
        else
        {
            TryReadVarInt(out var compressedLength, atChunkStart: false);
            var compressed = new byte[compressedLength];
            _input.ReadExactly(compressed);
            var decoded = LZ4Codec.Decode(compressed, chunk);
            if (decoded != originalLength)
            {
                throw new InvalidDataException($"LZ4 chunk decoded to {decoded} bytes, expected {originalLength}.");
            }
        }

        _chunk = chunk;
        _chunkOffset = 0;
        return true;
    }

    /// <summary>
    /// False only for end of input before the first byte of a chunk's flags.
    /// </summary>
    private bool TryReadVarInt(out int value, bool atChunkStart)
    {
        value = 0;
        for (var shift = 0; shift < 35; shift += 7)
        {
            var next = _input.ReadByte();
            if (next < 0)
            {
                if (atChunkStart && shift == 0)
                {
                    return false;
                }
                throw new EndOfStreamException("The LZ4 stream ends inside a chunk header.");
            }

            value |= (next & 0x7F) << shift;
            if ((next & 0x80) == 0)
            {
                return value >= 0 ? true : throw new InvalidDataException("Negative length in LZ4 chunk header.");
            }
        }
        throw new InvalidDataException("Varint too long in LZ4 chunk header.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_leaveOpen)
        {
            _input.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
