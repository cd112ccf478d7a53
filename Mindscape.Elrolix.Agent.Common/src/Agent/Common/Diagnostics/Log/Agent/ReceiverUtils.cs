/*
 * Formats payload bytes for the tail output: runs of printable ASCII are shown in quotes, and
 * every other byte as two upper-case hex digits, each item after a space. The array and span
 * overloads of PrintRawPayload do the same work.
 */
using System;
using System.Text;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;

public static class ReceiverUtils
{
    public static string PrintRawPayload(byte[] payload)
    {
        var sb = new StringBuilder();
        StringBuilder buffer = null;
        var bufferCreated = false;

        for (int i = 0; i < payload.Length; i++)
        {
            // Space (32) counts as non-printable here and appears as hex 20. For bytes 01 61 62 20
            // the result is ' 01 "ab" 20', with a leading space; an empty payload gives an empty
            // string.
            if (payload[i] >= 33 && payload[i] <= 126) // printable chars
            {
                if (!bufferCreated)
                {
                    buffer = new StringBuilder();
                    bufferCreated = true;
                }
                buffer.Append((char)payload[i]);
            }
            else
            {
                if (bufferCreated)
                {
                    sb.AppendFormat(" \"{0}\"", buffer.ToString());
                    bufferCreated = false;
                    buffer = null;
                }
                sb.AppendFormat(" {0}", ReceiverUtils.GetHexValue(payload[i]));
            }
        }

        if (buffer != null) // if message ended without a non-printable char
        {
            sb.AppendFormat(" \"{0}\"", buffer.ToString());
        }

        return sb.ToString();
    }

    public static string PrintRawPayload(ReadOnlySpan<byte> payload)
    {
        var sb = new StringBuilder();
        StringBuilder buffer = null;
        var bufferCreated = false;

        for (int i = 0; i < payload.Length; i++)
        {
            if (payload[i] >= 33 && payload[i] <= 126) // printable chars
            {
                if (!bufferCreated)
                {
                    buffer = new StringBuilder();
                    bufferCreated = true;
                }
                buffer.Append((char)payload[i]);
            }
            else
            {
                if (bufferCreated)
                {
                    sb.AppendFormat(" \"{0}\"", buffer);
                    bufferCreated = false;
                    buffer = null;
                }
                sb.AppendFormat(" {0}", ReceiverUtils.GetHexValue(payload[i]));
            }
        }

        if (buffer != null) // if message ended without a non-printable char
        {
            sb.AppendFormat(" \"{0}\"", buffer);
        }

        return sb.ToString();
    }

    public static string GetHexValue(byte val)
    {
        var f = new StringBuilder();
        // Splits the byte into its high and low nibbles: 175 gives 10 and 15, printed as AF. The
        // division yields an int, so the int overload formats each nibble.
        f.Append(GetHexValue(val / 16));
        f.Append(GetHexValue(val % 16));
        return f.ToString();
    }

    public static string GetHexValue(int val)
    {
        if (val < 10)
        {
            return val.ToString();
        }
        // Values 10 to 15 map to A to F; nibbles never exceed 15, and larger values would run past
        // F.
        return new string(new char[] { (char) ((byte) 'A' + (val - 10))});
    }
}
