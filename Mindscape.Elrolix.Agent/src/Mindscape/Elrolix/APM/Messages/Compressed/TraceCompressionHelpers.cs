/*
 * Packs serialized bundles into one LZ4 block behind a header recording where each bundle sits,
 * and unpacks both that format and a legacy one read through an LZ4 legacy stream. The layout is a
 * 4-byte magic, an int16 bundle count, an int32 compressed length, then one pair of int32 values
 * (offset, length) per bundle, then the compressed bytes. The validators check the magic, reject
 * negative fields and require the exact total length. TryGetUncompressedSize bounds the declared
 * total before any buffer is allocated. Both decoders return an empty list for malformed input and
 * skip bundles that Parse returns as null.
 */
using System.Buffers;
using System.Buffers.Binary;
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Legacy;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.APM.Messages.Compressed;

public static class TraceCompressionHelpers
{
    private static readonly byte[] Magic = "NBFC"u8.ToArray();
    private static readonly byte[] LegacyMagic = "RGTR"u8.ToArray();

    // An LZ4 block cannot expand its input by more than this factor when decoded.
    private const long MaximumCompressionRatio = 255;

    public static byte[] Compress(IEnumerable<ISerializableBundle> bundles)
    {
        // Only null is rejected here; an empty sequence goes on and produces a header with a count
        // of zero.
        if (bundles == null)
            throw new ArgumentException("At least one bundle must be supplied", nameof(bundles));

        var sizes = bundles.TryGetNonEnumeratedCount(out var count) ? new List<(int, int)>(count) : [];

        var bufferWriter = new ArrayBufferWriter<byte>();

        // Offsets point into the concatenated uncompressed data, so bundles of 5 and 3 bytes are
        // recorded as (0,5) and (5,3).
        int offset = 0;
        foreach (var bundle in bundles)
        {
            var data = bundle.ToBytes();
            sizes.Add((offset, data.Length));
            offset += data.Length;
            bufferWriter.Write(data);
        }

        var writtenSpan = bufferWriter.WrittenSpan;

        var maximumOutputSize = LZ4Codec.MaximumOutputSize(bufferWriter.WrittenCount);
        // Rent can hand back a larger array, which is why the encode target is sliced to
        // maximumOutputSize; the finally block returns it to the pool even if encoding throws.
        var pooledArray = ArrayPool<byte>.Shared.Rent(maximumOutputSize);
        try
        {
            var compressedLength = LZ4Codec.Encode(writtenSpan, pooledArray.AsSpan(0, maximumOutputSize),
                LZ4Level.L00_FAST);

            // Ten fixed bytes plus eight per bundle, so three bundles give a 34-byte header.
            var header = 10 + sizes.Count * 8;
            // Uninitialized memory is acceptable because every byte is overwritten below: magic,
            // count, length, each offset pair, then the compressed data.
            var packaged = GC.AllocateUninitializedArray<byte>(header + compressedLength);

            Magic.CopyTo(packaged, 0);

            BinaryPrimitives.WriteInt16LittleEndian(packaged.AsSpan(4, 2), (short)sizes.Count);
            BinaryPrimitives.WriteInt32LittleEndian(packaged.AsSpan(6, 4), compressedLength);

            offset = 10;
            foreach (var size in sizes)
            {
                BinaryPrimitives.WriteInt32LittleEndian(packaged.AsSpan(offset, 4), size.Item1);
                BinaryPrimitives.WriteInt32LittleEndian(packaged.AsSpan(offset + 4, 4), size.Item2);
                offset += 8;
            }

            pooledArray.AsSpan(0, compressedLength).CopyTo(packaged.AsSpan(header));

            return packaged;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(pooledArray);
        }
    }

    /// <summary>
    /// Only the length of each pair is used here; the legacy stream is read in sequence, and
    /// ReadExactly throws if it ends before a bundle is complete.
    /// </summary>
    public static List<DetailsBundle> DecompressLegacyPackage(byte[] payload)
    {
        List<DetailsBundle> result = [];
        if (!IsValidLegacyPackage(payload)) return result;

        // First 4 chars: magic
        // Second 2-chars: (s - int16) number of sizes in package
        // size int32: total size of the (remaining) data in the package
        var count = BitConverter.ToInt16(payload, 4);
        List<(int, int)> sizes = [];
        var offset = 10;
        for (var i = 0; i < count; i++)
        {
            sizes.Add((BitConverter.ToInt32(payload, offset), BitConverter.ToInt32(payload, offset + 4)));
            offset += 8;
        }

        // The compressed length is taken from the header field, which the validator has already
        // matched to the payload size.
        if (!TryGetUncompressedSize(sizes, BitConverter.ToInt32(payload, 6), out _)) return result;

        using var stream = new MemoryStream(payload);
        stream.Seek(10 + (count * 8), SeekOrigin.Begin);

        using var zipped = LZ4Legacy.Decode(stream, false);

        foreach (var size in sizes)
        {
            var buffer = new byte[size.Item2];
            zipped.ReadExactly(buffer, 0, buffer.Length);

            var bundle = DetailsBundle.Parse(buffer);
            if (bundle != null)
                result.Add(bundle);
        }

        return result;
    }

    public static List<DetailsBundle> Decompress(byte[] payload)
    {
        List<DetailsBundle> result = [];
        if (!IsValidPackage(payload)) return result;

        // First 4 chars: magic
        // Second 2-chars: (s - int16) number of sizes in package
        // size int32: total size of the (remaining) data in the package
        var count = BitConverter.ToInt16(payload, 4);
        List<(int, int)> sizes = [];
        var offset = 10;
        for (var i = 0; i < count; i++)
        {
            sizes.Add((BitConverter.ToInt32(payload, offset), BitConverter.ToInt32(payload, offset + 4)));
            offset += 8;
        }

        // The compressed block starts right after the pairs, so it has exactly the length the
        // header declared.
        var headerSize = 10 + (count * 8);
        var payloadSpan = payload.AsSpan();

        var bytes = payloadSpan.Slice(headerSize);
        if (!TryGetUncompressedSize(sizes, bytes.Length, out var uncompressedSize)) return result;

        foreach (var size in sizes)
        {
            // Keeps every slice inside the decoded buffer without overflow, since both values are
            // non-negative: with a total of 8, (5,3) passes and (6,3) is rejected because 6
            // exceeds 8 - 3.
            if (size.Item1 < 0 || size.Item1 > uncompressedSize - size.Item2) return result;
        }

        var combined = new byte[uncompressedSize];
        var combinedSpan = combined.AsSpan();

        var decodedLength = LZ4Codec.Decode(bytes, combinedSpan);
        // Any decoded length other than the declared sum, including a failure result, rejects the
        // whole package rather than returning partial bundles.
        if (decodedLength != uncompressedSize) return result;

        foreach (var size in sizes)
        {
            var slice = combinedSpan.Slice(size.Item1, size.Item2);
            var bundle = DetailsBundle.Parse(slice.ToArray());
            if (bundle != null)
                result.Add(bundle);
        }

        return result;
    }

    /// <summary>
    /// Confirms the framing without decompressing, so a caller can tell this format apart from the
    /// legacy one.
    /// </summary>
    public static bool IsValidPackage(byte[] payload)
    {
        if (payload == null || payload.Length < 10)
        {
            return false;
        }

        for (var i = 0; i < Magic.Length; i++)
        {
            if (payload[i] != Magic[i]) return false;
        }

        var count = BitConverter.ToInt16(payload, 4);
        var compressedLength = BitConverter.ToInt32(payload, 6);
        if (count < 0 || compressedLength < 0) return false;

        var sizeCount = 10 + count * 8;

        // The sum is done in long so a large compressed length cannot overflow; a count of 2 with
        // a compressed length of 100 requires exactly 126 bytes.
        return payload.Length == (long)sizeCount + compressedLength;
    }

    private static bool IsValidLegacyPackage(byte[] payload)
    {
        if (payload == null || payload.Length < 10)
        {
            return false;
        }

        for (var i = 0; i < LegacyMagic.Length; i++)
        {
            if (payload[i] != LegacyMagic[i]) return false;
        }

        var count = BitConverter.ToInt16(payload, 4);
        var compressedLength = BitConverter.ToInt32(payload, 6);
        if (count < 0 || compressedLength < 0) return false;

        var sizeCount = 10 + count * 8;

        return payload.Length == (long)sizeCount + compressedLength;
    }

    /// <summary>
    /// Sums the declared lengths in a long and rejects any negative one.
    /// </summary>
    private static bool TryGetUncompressedSize(List<(int, int)> sizes, int compressedLength, out int uncompressedSize)
    {
        uncompressedSize = 0;
        long total = 0;
        foreach (var size in sizes)
        {
            if (size.Item2 < 0) return false;
            total += size.Item2;
        }

        // The ratio cap limits the allocation to what the input could decode to; a 100-byte block
        // allows at most 25,500 bytes.
        if (total > Array.MaxLength || total > compressedLength * MaximumCompressionRatio) return false;

        uncompressedSize = (int)total;
        return true;
    }
}
