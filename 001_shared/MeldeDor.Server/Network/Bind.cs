using System.Net;
using System.Net.Sockets;
using LiteNetLib;

namespace MeldeDor.Server.Network;

/// <summary>
/// Where the game port listens. Localhost by default; an address that is empty, "localhost"
/// or does not parse also means loopback.
/// </summary>
public static class Bind
{
    /// <summary>The address the game port binds to, for the start log.</summary>
    public static IPAddress Address { get; private set; } = IPAddress.Loopback;

    public static IPAddress Configure(string? text)
    {
        Address = Parse(text);
        return Address;
    }

    public static IPAddress Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return IPAddress.Loopback;
        }
        return IPAddress.TryParse(text.Trim(), out IPAddress? parsed) ? parsed : IPAddress.Loopback;
    }

    /// <summary>
    /// A loopback bind listens on both IPv4 and IPv6 loopback, a wildcard bind on both
    /// wildcards. Any other address is paired with the other family's loopback.
    /// </summary>
    public static bool Start(NetManager net, int port) => Start(net, Address, port);

    public static bool Start(NetManager net, IPAddress? address, int port)
    {
        var (v4, v6) = Pair(address!);
        return net.Start(v4, v6, port);
    }

    /// <summary>The two addresses a bind to this address listens on (the entry's TCP listeners too).</summary>
    public static (IPAddress, IPAddress) Pair(IPAddress address)
    {
        if (IPAddress.IsLoopback(address))
        {
            return (IPAddress.Loopback, IPAddress.IPv6Loopback);
        }
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return (IPAddress.Any, IPAddress.IPv6Any);
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6 ? (IPAddress.Loopback, address) : (address, IPAddress.IPv6Loopback);
    }
}
