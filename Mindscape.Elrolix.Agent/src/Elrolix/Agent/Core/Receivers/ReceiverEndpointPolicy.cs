/*
 * Checks the addresses a trace receiver may bind to before it listens, throwing ArgumentException
 * that carries the name of the parameter at fault. Unicast receivers may bind only to the IPv4 or
 * IPv6 loopback address. A UDP receiver that joins a multicast group must instead bind to the IPv4
 * wildcard, and the group must be an IPv4 multicast address.
 */
using System.Net;
using System.Net.Sockets;

namespace Elrolix.Agent.Core.Receivers;

internal static class ReceiverEndpointPolicy
{
    public static void ValidateLoopback(IPAddress listeningAddress, string parameterName)
    {
        if (!IPAddress.Loopback.Equals(listeningAddress) && !IPAddress.IPv6Loopback.Equals(listeningAddress))
        {
            throw new ArgumentException("Trace receivers may bind only to 127.0.0.1 or ::1.", parameterName);
        }
    }

    public static void ValidateUdpEndpoint(
        IPAddress listeningAddress,
        IPAddress? multicastAddress,
        string listeningAddressParameterName,
        string multicastAddressParameterName)
    {
        if (multicastAddress is null)
        {
            ValidateLoopback(listeningAddress, listeningAddressParameterName);
            return;
        }

        if (!IPAddress.Any.Equals(listeningAddress))
        {
            throw new ArgumentException("A multicast trace receiver must bind to the IPv4 wildcard address.", listeningAddressParameterName);
        }

        var bytes = multicastAddress.GetAddressBytes();
        if (multicastAddress.AddressFamily != AddressFamily.InterNetwork || bytes.Length != 4 || bytes[0] < 224 || bytes[0] > 239)
        {
            throw new ArgumentException("The multicast trace address must be an IPv4 multicast group.", multicastAddressParameterName);
        }
    }
}
