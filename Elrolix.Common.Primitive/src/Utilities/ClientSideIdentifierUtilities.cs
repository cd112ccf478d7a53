/*
 * Encode percent-escapes the identifier and then Base64-encodes its ASCII bytes. Decode first
 * unescapes the outer text and then reverses both steps.
 */
using System;
using System.Text;

namespace Elrolix.Common.Primitive.Utilities;

public static class ClientSideIdentifierUtilities
{
    public static string Decode(string identifier)
    {
        var inner = Uri.UnescapeDataString(identifier);
        return Uri.UnescapeDataString(global::System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(inner)));
    }

    public static string Encode(string identifier)
    {
        var inner = Uri.EscapeDataString(identifier);
        return Convert.ToBase64String(global::System.Text.Encoding.ASCII.GetBytes(inner));
    }
}
