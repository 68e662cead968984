using System.Net;
using System.Net.Sockets;

namespace MeldeDor.Server.Network;

/// <summary>
/// A server's identity as the lobby and the players' PoP messages spell it: <c>host:port</c>,
/// the host lower-case, an IPv6 address in [], a non-ASCII name in punycode. One spelling per server,
/// so a signed message names exactly one.
/// </summary>
public static class ServerAddress
{
    /// <summary>The address when it is written canonically; null otherwise (or when null or empty).</summary>
    public static string? CanonicalAddr(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        int colon = text.LastIndexOf(':');
        if (colon <= 0) return null;
        string host = text[..colon], port = text[(colon + 1)..];

        if (port.Length is 0 or > 5 || port[0] == '0' || !port.All(char.IsAsciiDigit) || int.Parse(port) > 65535)
            return null;

        if (host.StartsWith('[') && host.EndsWith(']'))
        {
            string inner = host[1..^1];
            return IPAddress.TryParse(inner, out var v6) && v6.AddressFamily == AddressFamily.InterNetworkV6
                && v6.ToString() == inner ? text : null;
        }

        if (IPAddress.TryParse(host, out var ip))
            return ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() == host ? text : null;

        // a DNS name: ASCII lower-case labels of letters, digits and inner hyphens
        if (host.Length > 253) return null;
        foreach (string label in host.Split('.'))
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-'
                || !label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
                return null;
        }
        return text;
    }

    /// <summary>
    /// The server id the lobby's heartbeat answer names, as this server answers to it: the canonical
    /// address, also when the lobby writes it as a URL (<c>scheme://host:port/</c>). Null when it is not canonical.
    /// </summary>
    public static string? LobbyId(string id)
    {
        int scheme = id.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0) return CanonicalAddr(id);
        string rest = id[(scheme + 3)..];
        return CanonicalAddr(rest.EndsWith('/') ? rest[..^1] : rest);
    }
}
