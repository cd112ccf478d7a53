/*
 * Extension checks on HTTP status codes. Success is 200 to 299 inclusive, and a client error is
 * 400 to 499.
 */
using System.Net;

namespace Elrolix.Common.Primitive.Utilities;

public static class HttpStatusCodeUtilities
{
    public static bool IsSuccessStatusCode(this int statusCode)
       => statusCode >= 200 && statusCode <= 299;

    public static bool IsSuccessStatusCode(this HttpStatusCode statusCode)
       => (int)statusCode >= 200 && (int)statusCode <= 299;

    public static bool IsClientErrorStatusCode(this HttpStatusCode code)
        => (int)code >= 400 && (int)code < 500;
}
