/*
 * Round-trip tests for base-36 identifiers, base-62 byte encoding and the client-side identifier
 * encoder.
 */
using Elrolix.Common.Primitive.Encoding;
using Elrolix.Common.Primitive.Utilities;
using Xunit;

namespace Elrolix.Tests.Primitive;

public class EncodingTests
{
    [Fact]
    public void Base36_RoundTrips_CaseInsensitively()
    {
        // 1295 = 35 × 36 + 35, the largest two-digit value, is written as "zz". Parsing "ZZ" gives
        // it back, so case does not matter.
        Assert.Equal("zz", 1295L.ToBase36Identifier());
        Assert.Equal(1295L, "ZZ".FromBase36Identifier());
        Assert.Equal(123456789L, 123456789L.ToBase36Identifier().FromBase36Identifier());
    }

    [Fact]
    public void Base62_RoundTrips_WithLeadingZeros_UsingOnlyAlphanumerics()
    {
        var bytes = new byte[] { 0, 0, 255, 1, 0, 62, 61 };
        var all = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

        // The two leading zero bytes must survive the round trip, which a plain number conversion
        // would drop.
        Assert.Equal(bytes, bytes.ToBase62().FromBase62());
        Assert.Equal(all, all.ToBase62().FromBase62());
        Assert.Matches("^[0-9A-Za-z]+$", all.ToBase62());
        Assert.Throws<FormatException>(() => "ab+c".FromBase62());
    }

    [Fact]
    public void ClientSideIdentifier_RoundTrips_NonAsciiText()
    {
        var encoded = ClientSideIdentifierUtilities.Encode("user/é 1");

        Assert.Equal("user/é 1", ClientSideIdentifierUtilities.Decode(encoded));
        // Decode also accepts the identifier after URL escaping.
        Assert.Equal("user/é 1", ClientSideIdentifierUtilities.Decode(Uri.EscapeDataString(encoded)));
    }
}
