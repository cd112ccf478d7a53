namespace Mindscape.Elrolix.APM.Utilities;

public static class ByteUtils
{
    /// <summary>
    /// The bytes as two-digit hex values separated by spaces, e.g. "13 00 18" for log lines.
    /// </summary>
    public static string GetHexValue(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');
}
