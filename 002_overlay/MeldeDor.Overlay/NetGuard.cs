using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeDor.Overlay;

/// The trusted core's net policy: a link may not point at the player's
/// own machine or network. That covers this machine's own interface
/// addresses, loopback and the special-use ranges, and local names.
/// `IsLocalAddress` and `CheckHostLiteral` are the complete decision on a
/// parsed literal, so they can be applied directly to a concrete remote
/// endpoint, and `CheckRequestAsync`'s literal and name branches delegate
/// to the same logic.
public static class NetGuard
{
	/// The addresses this machine holds, as unmapped bytes with a
	/// prefix. Replaced as a whole array, so readers never see a torn
	/// set. Typed empty rather than null: the scope test reads it on
	/// every check.
	private static volatile OwnNet[] _own = [];

	/// An externally known address of this machine, consulted beyond
	/// the interface enumeration. Null when none is known.
	private static volatile byte[]? _external;

	/// The single source of the interface enumeration, so the test-seam
	/// swap and the network-change handler drive one `Func`.
	private static Func<IEnumerable<(IPAddress Address, int Prefix)>> _interfaces = SystemInterfaces;

	static NetGuard()
	{
		RefreshOwnAddresses();
		try
		{
			NetworkChange.NetworkAddressChanged += (_, _) => RefreshOwnAddresses();
		}
		catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
		{
			// No address-change signal here: the enumeration still
			// ran above, so the guard starts from the machine's
			// current addresses and only misses later changes.
		}
	}

	private static IEnumerable<(IPAddress Address, int Prefix)> SystemInterfaces()
	{
		foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
		foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
			yield return (unicast.Address, unicast.PrefixLength);
	}

	/// Re-reads the interfaces: at startup, after network changes,
	/// and whenever a caller asks.
	public static void RefreshOwnAddresses()
	{
		var list = new List<OwnNet>();
		try
		{
			foreach (var (ip, prefix) in _interfaces())
			{
				var addr = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
				var max = addr.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
				var mapped = addr.AddressFamily == AddressFamily.InterNetwork
					&& ip.IsIPv4MappedToIPv6;
				// A prefix stated on the 128-bit mapped frame maps
				// low by 96; a prefix out of range falls back to the
				// single address.
				var len = mapped ? Math.Max(0, prefix - 96) : prefix;
				list.Add(new OwnNet(addr.GetAddressBytes(),
					len is >= 8 && len <= max ? len : max));
			}
		}
		catch (Exception)
		{
			// Keeps the previous set on a failed enumeration.
			return;
		}
		_own = [.. list];
	}

	/// Swaps the address source and re-reads — the tests' seam.
	/// `source` null restores the machine's real interfaces.
	internal static void UseInterfaces(
		Func<IEnumerable<(IPAddress, int)>>? source)
	{
		_interfaces = source ?? SystemInterfaces;
		RefreshOwnAddresses();
	}

	public static void SetKnownExternalAddress(IPAddress? address)
	{
		_external = address is null ? null
			: (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address)
			.GetAddressBytes();
	}

	private static bool IsOwnAddress(byte[] b)
	{
		var ext = _external;
		if (ext is not null && ext.AsSpan().SequenceEqual(b))
			return true;
		foreach (var net in _own)
		{
			if (net.Address.Length == b.Length && SamePrefix(net.Address, b, net.Prefix))
				return true;
		}
		return false;
	}

	private static bool SamePrefix(byte[] a, byte[] b, int bits)
	{
		var whole = bits / 8;
		for (var i = 0; i < whole; i++)
		{
			if (a[i] != b[i])
				return false;
		}
		var rem = bits % 8;
		if (rem == 0)
			return true;
		var mask = (byte)(0xFF << (8 - rem));
		return (a[whole] & mask) == (b[whole] & mask);
	}

	/// The host as it compares: trimmed, lower-cased, unbracketed, with
	/// trailing dots dropped ("intranet." names the same machine). IPv6
	/// zone ids stay off.
	public static string Normalize(string host)
	{
		host = host.Trim().ToLowerInvariant();
		if (host.StartsWith('[') && host.EndsWith(']'))
			host = host[1..^1];
		var zone = host.IndexOf('%');
		if (zone >= 0)
			host = host[..zone];
		return host.TrimEnd('.');
	}

	/// Whether the host is a local name: empty, a single label, or
	/// under one of the local suffixes.
	public static bool IsLocalName(string host)
	{
		host = Normalize(host);
		if (host.Length == 0)
			return true;
		if (host.Contains(':'))
			return false; // a literal, handled by the address branch
		if (!host.Contains('.'))
			return true; // a single label is a local name
		foreach (var suffix in LocalSuffixes)
		{
			if (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal))
				return true;
		}
		return false;
	}

	private static readonly string[] LocalSuffixes =
	[
		"localhost", "local", "lan", "internal", "home.arpa",
		"localdomain", "intranet", "corp", "home",
	];

	/// How long an outbound host waits in DNS before it counts as
	/// unresolved — the page then gets nothing rather than hanging on a
	/// slow lookup.
	public static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(5);

	/// inet_aton's classic forms (`a`, `a.b`, `a.b.c`, `a.b.c.d` with
	/// 0x-hex and leading-zero-octal parts) over literal strings, so
	/// forms `IPAddress.TryParse` is blind to are still read as the
	/// addresses they name.
	public static bool TryParseIpv4(string host, out IPAddress address)
	{
		address = IPAddress.None;
		var parts = Normalize(host).Split('.');
		if (parts.Length is < 1 or > 4)
			return false;
		var v = new ulong[parts.Length];
		for (var i = 0; i < parts.Length; i++)
		{
			if (!TryNumber(parts[i], out v[i]))
				return false;
		}
		var maxLast = (1UL << (8 * (5 - parts.Length))) - 1;
		ulong value = 0;
		for (var i = 0; i < parts.Length - 1; i++)
		{
			if (v[i] > 255)
				return false;
			value |= v[i] << (8 * (3 - i));
		}
		if (v[^1] > maxLast)
			return false;
		value |= v[^1];
		Span<byte> bytes = stackalloc byte[4];
		bytes[0] = (byte)(value >> 24);
		bytes[1] = (byte)(value >> 16);
		bytes[2] = (byte)(value >> 8);
		bytes[3] = (byte)value;
		address = new IPAddress(bytes);
		return true;
	}

	private static bool TryNumber(string s, out ulong value)
	{
		value = 0;
		if (s.Length == 0)
			return false;
		if (s.Length > 2 && s[0] == '0' && (s[1] == 'x'))
			return ulong.TryParse(s[2..], NumberStyles.AllowHexSpecifier,
				CultureInfo.InvariantCulture, out value);
		if (s.Length > 1 && s[0] == '0')
		{
			try
			{
				value = Convert.ToUInt64(s, 8);
				return true;
			}
			catch (Exception ex) when (ex is FormatException or OverflowException
				or ArgumentException)
			{
				return false; // an 8- or 9-digit "octal" is no octal at all
			}
		}
		return s.All(char.IsAsciiDigit)
			&& ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
	}

	/// Whether the address is this machine's own or in a special-use
	/// range: for IPv4 private, loopback, link-local, CGNAT, 0.0.0.0/8,
	/// 192.0.0.0/24, benchmarking, multicast and reserved; for IPv6 the
	/// unspecified and IPv4-compatible forms, unique-local, fe80::/9 and
	/// multicast. IPv4 reached through 64:ff9b::/96, 64:ff9b:1::/48 and
	/// 6to4 (2002::/16) is checked as IPv4.
	public static bool IsLocalAddress(IPAddress ip)
	{
		if (ip.IsIPv4MappedToIPv6)
			ip = ip.MapToIPv4();
		var b = ip.GetAddressBytes();
		if (IsOwnAddress(b))
			return true; // the client's own interface
		if (ip.AddressFamily == AddressFamily.InterNetwork)
		{
			return b[0] is 0 or 10 or 127
				|| (b[0] == 100 && (b[1] & 0xC0) == 0x40)
				|| (b[0] == 169 && b[1] == 254)
				|| (b[0] == 172 && (b[1] & 0xF0) == 16)
				|| (b[0] == 192 && b[1] == 168)
				|| (b[0] == 192 && b[1] == 0 && b[2] == 0)
				|| (b[0] == 198 && (b[1] & 0xFE) == 18)
				|| b[0] >= 224; // multicast and reserved
		}
		if (ip.AddressFamily != AddressFamily.InterNetworkV6)
			return true;
		if (b[..12].All(x => x == 0)) // :: and the deprecated v4-compat
			return true;
		// IPv4 through the NAT64 prefixes (64:ff9b::/96, 64:ff9b:1::/48):
		// fold them down to the IPv4 rule above first, or the link reads
		// as global IPv6 while still steering its traffic at a local host.
		if (b[0] == 0 && b[1] == 100 && b[2] == 255 && b[3] == 155)
		{
			if (b[4..12].All(x => x == 0))
				return IsLocalAddress(new IPAddress(b[12..16]));
			if (b[4] == 0 && b[5] == 1)
			{
				Span<byte> nat64Local = stackalloc byte[4];
				nat64Local[0] = b[6]; nat64Local[1] = b[7];
				nat64Local[2] = b[9]; nat64Local[3] = b[10];
				return IsLocalAddress(new IPAddress(nat64Local));
			}
		}
		if (b[0] == 0x20 && b[1] == 2) // 6to4 wraps an IPv4 in bytes 2-5
			return IsLocalAddress(new IPAddress(b[2..6]));
		if ((b[0] & 0xFE) == 0xFC) return true; // unique-local
		if (b[0] == 0xFE && (b[1] & 0x80) == 0x80) return true; // link-local and site-local
		if (b[0] == 0xFF) return true; // multicast
		return false;
	}

	/// The decision on a host literal or name without any resolve step,
	/// so it can be applied to a concrete remote endpoint at the connect
	/// boundary. Returns the refusal reason, or null when allowed.
	public static string? CheckHostLiteral(string host)
	{
		var h = Normalize(host);
		if (h.Length == 0)
			return "bad url";
		if (h.Contains(':'))
		{
			// Unparseable colon text is rejected, not forwarded to
			// the network stack as a string.
			if (!IPAddress.TryParse(h, out var ip6))
				return "bad address: " + h;
			return IsLocalAddress(ip6) ? "the player's own machine or network: " + h : null;
		}
		if (TryParseIpv4(h, out var ip))
			return IsLocalAddress(ip) ? "the player's own machine or network: " + h : null;
		return IsLocalName(h) ? "a local name: " + h : null;
	}

	/// The destination policy for a request URL: package, about, data
	/// and blob pass; http and ws targets pass unless they name this
	/// machine or its network. A host that is no literal resolves through
	/// the abstraction the caller supplies, and any answer that lands
	/// inside the own machine or network refuses. A resolve that fails or
	/// times out is a refusal. Returns the refusal reason, or null.
	public static async Task<string?> CheckRequestAsync(string url,
		Func<string, Task<IPAddress[]>> resolve)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
			return "bad url";
		switch (uri.Scheme.ToLowerInvariant())
		{
			case "package":
			case "about":
			case "data":
			case "blob":
				// No host, so nothing to weigh it against.
				return null;
			case "https":
			case "http":
			case "ws":
			case "wss":
				var host = Normalize(uri.Host);
				var lit = CheckHostLiteral(host);
				if (lit is not null)
					return lit;
				if (host.Contains(':') || TryParseIpv4(host, out _))
					return null; // already decided by the literal check
				try
				{
					// Bounded: the lookup's own timeout is minutes, while a
					// page request must resolve or give up promptly.
					var task = resolve(host);
					if (await Task.WhenAny(task, Task.Delay(ResolveTimeout))
						!= task)
					{
						return "the name did not resolve in time: " + host;
					}
					var resolved = await task;
					if (resolved.Length == 0)
						return "the name did not resolve: " + host;
					foreach (var ip in resolved)
					{
						if (IsLocalAddress(ip))
							return $"{host} resolves to the player's own machine or network ({ip})";
					}
				}
				catch (Exception ex) when (ex is SocketException
					or ArgumentException or InvalidOperationException
					or AggregateException)
				{
					return "the name did not resolve: " + host;
				}
				return null;
			default:
				return "scheme not allowed: " + uri.Scheme;
		}
	}

	/// The platform DNS resolve, for callers of `CheckRequestAsync`.
	public static Task<IPAddress[]> SystemResolve(string host)
	{
		return Dns.GetHostAddressesAsync(host);
	}

	public static Task<IPAddress[]> SystemResolveAsync(string host, CancellationToken ct)
	{
		return Dns.GetHostAddressesAsync(host, ct);
	}

	private sealed record OwnNet(byte[] Address, int Prefix);
}
