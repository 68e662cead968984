using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MeldeDor.Overlay;

namespace MeldeDor.Client;

/// <summary>
/// The player's own HTTP(S) proxy, bound to loopback and guarded by a random secret.
///
/// Security:
///   • `Proxy-Authorization: Basic`, checked before anything else. The secret is regenerated per process,
///     never persisted, never logged. A request without it is refused (407) before anything reaches the
///     network.
///   • Loopback-only: the listener binds 127.0.0.1 and every accepted socket is checked again.
///   • Literal and resolved addresses on the player's own machine or network are refused, and the
///     connection is made to the verified address itself, so the name is resolved only once.
///   • `AllowedHosts`, when set, refuses a host outside the list with 403 before any resolution.
///   • Only web ports are answered, plus any port on `AnyPortHost`.
/// </summary>
internal sealed class LocalFilterProxy : IDisposable
{
	private readonly TcpListener _listener;
	private readonly Action<string> _log;
	private readonly byte[] _expectedAuth;
	// Concurrent-connection cap. The surplus is dropped without a reply.
	private readonly SemaphoreSlim _slots;
	private long _refused;
	private long _forwarded;
	private readonly CancellationTokenSource _cts = new();
	// Live connections, so Dispose can close what is mid-phase.
	private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();

	/// <summary>
	/// How a host name becomes addresses. Defaults to the system resolver; injectable so the proxy can be
	/// tested without real DNS traffic.
	/// </summary>
	public Func<string, CancellationToken, Task<IPAddress[]>> Resolver { get; set; } = NetGuard.SystemResolveAsync;
	public TimeSpan ResolveTimeout { get; set; } = NetGuard.ResolveTimeout;
	public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(90);

	/// <summary>
	/// How a verified endpoint becomes a stream. The default dials the address the check already judged,
	/// so the name is not resolved again. Injectable so connections can be tested without a host on the
	/// network.
	/// </summary>
	public Func<IPEndPoint, CancellationToken, Task<Stream>> Connector { get; set; } = TcpConnect;

	public LocalFilterProxy(Action<string>? log = null, int maxConnections = DefaultMaxConnections)
	{
		_slots = new SemaphoreSlim(maxConnections, maxConnections);
		_log = log ?? (_ => { });
		Secret = RandomNumberGenerator.GetHexString(48);
		Realm = "meldedor-" + RandomNumberGenerator.GetHexString(16);
		_expectedAuth = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Secret)));

		_listener = new TcpListener(IPAddress.Loopback, 0);
		_listener.Start();
		Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
		_ = AcceptLoop();
	}

	public int Port { get; }
	public const int MaxHeaderBytes = 64 * 1024;
	public const int DefaultMaxConnections = 128;
	private static readonly Encoding Latin1 = Encoding.Latin1;
	private static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(15);
	private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
	public static readonly int[] WebPorts = [80, 443, 8080, 8443];
	public string UserName => "meldedor";
	public string Secret { get; }
	public string Realm { get; }

	/// <summary>
	/// A host that is answered on any port, not only on the web ports.
	/// </summary>
	public string? AnyPortHost { get; set; }

	/// <summary>
	/// Every name this launch is about, when known. A host outside the list gets a 403 before resolution.
	/// Null allows every host.
	/// </summary>
	public IReadOnlyCollection<string>? AllowedHosts { get; set; }

	private bool HostAllowed(string host)
	{
		var list = AllowedHosts;
		if (list == null) return true;
		var h = NetGuard.Normalize(host);
		foreach (var item in list) if (NetGuard.Normalize(item) == h) return true;
		return false;
	}

	private bool PortAllowed(string host, int port)
	{
		// A web port is always legitimate; the any-port host answers anywhere.
		return Array.IndexOf(WebPorts, port) >= 0
			|| (AnyPortHost is { } any && NetGuard.Normalize(any) == NetGuard.Normalize(host));
	}

	public long Refused => Interlocked.Read(ref _refused);
	public long Forwarded => Interlocked.Read(ref _forwarded);

	/// <summary>The default dialer. Connects to the endpoint the caller's verdict already holds.</summary>
	private static async Task<Stream> TcpConnect(IPEndPoint endpoint, CancellationToken ct)
	{
		var socket = new System.Net.Sockets.Socket(endpoint.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
			{ NoDelay = true };
		try
		{
			await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);
			return new NetworkStream(socket, ownsSocket: true);
		}
		catch
		{
			socket.Dispose();
			throw;
		}
	}

	private async Task AcceptLoop()
	{
		while (!_cts.IsCancellationRequested)
		{
			TcpClient client;
			try { client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
			catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
			{ if (_cts.IsCancellationRequested) return; continue; }
			// Loopback clients only. Something off-box should never reach this listener at all, but the
			// cost of checking is nothing.
			if (client.Client.RemoteEndPoint is not IPEndPoint remote || !IPAddress.IsLoopback(remote.Address))
			{ client.Dispose(); continue; }
			// Over the cap the connection is refused outright — no reply and no handler task.
			if (!_slots.Wait(0))
			{ Interlocked.Increment(ref _refused); client.Dispose(); continue; }
			_clients[client] = 0;
			_ = Handle(client);
		}
	}

	private async Task Handle(TcpClient client)
	{
		try
		{
			await using var down = client.GetStream();
			using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
			headerCts.CancelAfter(HeaderTimeout);
			var read = await ReadHeader(down, headerCts.Token).ConfigureAwait(false);
			if (read == null) { await Reply(down, 400, "Bad Request").ConfigureAwait(false); return; }

			var lines = read.Value.line.Split("\r\n");
			// Authentication BEFORE everything else, including the shape checks: an unauthenticated caller
			// learns nothing about what a response would look like.
			if (!Authorized(lines))
			{
				Interlocked.Increment(ref _refused);
				_log("proxy: refused a request without the proxy secret");
				await down.WriteAsync(Latin1.GetBytes(
					"HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"" + Realm + "\"\r\nConnection: close\r\nContent-Length: 0\r\n\r\n")).ConfigureAwait(false);
				return;
			}

			var first = lines[0].Split(' ');
			if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
				|| first[0].Length == 0 || !first[0].All(char.IsAsciiLetterUpper))
			{ await Reply(down, 400, "Bad Request").ConfigureAwait(false); return; }

			var tunnel = first[0] == "CONNECT";
			string? path = null;
			long body = long.MaxValue;
			string host;
			int port;
			if (tunnel)
			{
				if (!TryAuthority(first[1], out host, out port)) { await Reply(down, 400, "Bad Request").ConfigureAwait(false); return; }
			}
			else
			{
				if (!Uri.TryCreate(first[1], UriKind.Absolute, out var uri) || uri.Scheme != "http"
					|| uri.Host.Length == 0 || uri.UserInfo.Length != 0 || BodyLength(lines) is not { } length)
				{ await Reply(down, 400, "Bad Request").ConfigureAwait(false); return; }
				host = uri.Host; port = uri.Port; path = uri.PathAndQuery; body = length;
			}

			// The allowed-hosts test BEFORE the verdict, so a host outside the list is never resolved.
			if (!HostAllowed(host))
			{
				Interlocked.Increment(ref _refused);
				_log("proxy: refused a host outside the player's allowed hosts (403)");
				await Reply(down, 403, "Forbidden").ConfigureAwait(false);
				return;
			}
			var verdict = await Verify(host).ConfigureAwait(false);
			if (verdict.Addresses == null)
			{
				Interlocked.Increment(ref _refused);
				_log($"proxy: refused {first[0]} ({(verdict.Forbidden ? 403 : 502)})");
				await Reply(down, verdict.Forbidden ? 403 : 502, verdict.Forbidden ? "Forbidden" : "Bad Gateway").ConfigureAwait(false);
				return;
			}
			if (!PortAllowed(host, port))
			{
				Interlocked.Increment(ref _refused);
				_log("proxy: refused by the port policy (403)");
				await Reply(down, 403, "Forbidden").ConfigureAwait(false);
				return;
			}
			await using var up = await ConnectAny(verdict.Addresses, port).ConfigureAwait(false);
			if (up == null) { await Reply(down, 502, "Bad Gateway").ConfigureAwait(false); return; }

			Interlocked.Increment(ref _forwarded);
			if (tunnel) await down.WriteAsync(Latin1.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n")).ConfigureAwait(false);
			else await up.WriteAsync(Latin1.GetBytes(Rewrite(first[0], path!, host, port, lines))).ConfigureAwait(false);
			// Plain HTTP carries this one request's body upstream and nothing after it: a second request on the
			// connection would reach the far end without the checks above.
			var rest = read.Value.rest.AsMemory(0, (int)Math.Min(read.Value.rest.Length, body));
			if (rest.Length > 0) await up.WriteAsync(rest).ConfigureAwait(false);

			using var idle = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
			idle.CancelAfter(IdleTimeout);
			var reply = Pump(up, down, idle);
			if (tunnel) await Task.WhenAny(Pump(down, up, idle), reply).ConfigureAwait(false);
			else await Task.WhenAll(Pump(down, up, idle, body - rest.Length), reply).ConfigureAwait(false);
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
		{ /* one connection's problem, never the proxy's */ }
		finally { _clients.TryRemove(client, out _); client.Dispose(); _slots.Release(); }
	}

	private bool Authorized(string[] lines)
	{
		for (var i = 1; i < lines.Length; i++)
		{
			var c = lines[i].IndexOf(':');
			if (c <= 0 || !lines[i][..c].Trim().Equals("proxy-authorization", StringComparison.OrdinalIgnoreCase)) continue;
			var value = lines[i][(c + 1)..].Trim();
			if (!value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) continue;
			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(value[6..].Trim()), _expectedAuth);
		}
		return false;
	}

	private async Task Pump(Stream from, Stream to, CancellationTokenSource idle, long limit = long.MaxValue)
	{
		var buf = new byte[16 * 1024];
		try
		{
			while (limit > 0)
			{
				int n;
				try { n = await from.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, limit)), idle.Token).ConfigureAwait(false); }
				catch (OperationCanceledException) { return; }
				if (n == 0) return;
				limit -= n;
				// Restart the idle clock on real traffic only.
				idle.CancelAfter(IdleTimeout);
				await to.WriteAsync(buf.AsMemory(0, n), idle.Token).ConfigureAwait(false);
			}
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException) { }
	}

	/// <summary>The length of a plain request's body: none without a Content-Length, null when it cannot be
	/// told (a transfer coding, or lengths that do not read as one number).</summary>
	private static long? BodyLength(string[] lines)
	{
		long? length = null;
		for (var i = 1; i < lines.Length; i++)
		{
			var c = lines[i].IndexOf(':');
			if (c <= 0) continue;
			var name = lines[i][..c].Trim();
			if (name.Equals("transfer-encoding", StringComparison.OrdinalIgnoreCase)) return null;
			if (!name.Equals("content-length", StringComparison.OrdinalIgnoreCase)) continue;
			if (!long.TryParse(lines[i][(c + 1)..].Trim(), System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var n) || (length ?? n) != n) return null;
			length = n;
		}
		return length ?? 0;
	}

	/// <summary>
	/// Resolved and checked, with the addresses returned, so the next phase connects to a judged address
	/// directly instead of resolving the name again. Resolution is bounded by its own deadline and by the
	/// proxy's lifetime.
	/// </summary>
	private async Task<Verdict> Verify(string rawHost)
	{
		// Literal addresses before anything else: a literal on the player's own machine or network is
		// refused before resolution and before the tunnel exists.
		var literal = NetGuard.CheckHostLiteral(rawHost);
		if (literal != null) return new Verdict(null, true, literal);
		var host = NetGuard.Normalize(rawHost);
		if (host.Contains(':') && IPAddress.TryParse(host, out var v6)) return new Verdict([v6], false, "");
		// IPv4 literals answer from the text, never from a parser treating them as names.
		if (NetGuard.TryParseIpv4(host, out var v4)) return new Verdict([v4], false, "");

		// A hard budget on resolution, installed by the caller; when it fires the request answers as DNS
		// trouble (502).
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
		deadline.CancelAfter(ResolveTimeout);
		IPAddress[] addrs;
		try
		{
			addrs = await Resolver(host, deadline.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) { return new Verdict(null, false, "the name did not resolve in time"); }
		catch (Exception e) when (e is SocketException or ArgumentException or InvalidOperationException)
		{
			return new Verdict(null, false, "the name did not resolve");
		}
		if (addrs.Length == 0) return new Verdict(null, false, "the name did not resolve");
		// Any hit refuses, and the reason is what a player's log shows.
		foreach (var a in addrs) if (NetGuard.IsLocalAddress(a))
			return new Verdict(null, true, $"{host} resolves to the player's own machine or network ({a})");
		return new Verdict(addrs, false, "");
	}

	private async Task<Stream?> ConnectAny(IPAddress[] verified, int port)
	{
		// IPv4 first; the endpoint used for the socket IS the verified address, so name resolution
		// happens exactly once.
		foreach (var a in verified.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1))
		{
			using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
			cts.CancelAfter(ConnectTimeout);
			try { return await Connector(new IPEndPoint(a, port), cts.Token).ConfigureAwait(false); }
			catch (Exception e) when (e is SocketException or IOException or OperationCanceledException) { }
		}
		return null;
	}

	private static async Task<(string line, byte[] rest)?> ReadHeader(Stream s, CancellationToken ct)
	{
		var buf = new byte[MaxHeaderBytes];
		int n = 0;
		while (n < buf.Length)
		{
			int r = await s.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
			if (r == 0) return null;
			n += r;
			int end = buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8);
			if (end >= 0) return (Latin1.GetString(buf, 0, end), buf[(end + 4)..n]);
		}
		// Over the cap without a header terminator: drop, holding no more than the cap ever.
		return null;
	}

	/// <summary>RFC 3986 authority, STRICTLY: a bracketed address or one colon, then a number.</summary>
	internal static bool TryAuthority(string authority, out string host, out int port)
	{
		host = ""; port = 0;
		string p;
		if (authority.StartsWith('[')) // an IPv6 literal
		{
			var b = authority.IndexOf(']');
			if (b < 0 || b + 1 >= authority.Length || authority[b + 1] != ':') return false;
			host = authority[1..b]; p = authority[(b + 2)..];
		}
		else
		{
			var c = authority.IndexOf(':');
			if (c <= 0 || c != authority.LastIndexOf(':')) return false;
			host = authority[..c]; p = authority[(c + 1)..];
		}
		// Digits only: no sign, no whitespace.
		return host.Length > 0 && int.TryParse(p, System.Globalization.NumberStyles.None,
			System.Globalization.CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536;
	}

	private static string Rewrite(string method, string path, string host, int port, string[] lines)
	{
		var sb = new System.Text.StringBuilder();
		sb.Append(method).Append(' ').Append(path.Length == 0 ? "/" : path).Append(" HTTP/1.1\r\n");
		var hostText = host.Contains(':') ? "[" + NetGuard.Normalize(host) + "]" : host;
		sb.Append("Host: ").Append(port == 80 ? hostText : $"{hostText}:{port}").Append("\r\n");
		for (var i = 1; i < lines.Length; i++)
		{
			var colon = lines[i].IndexOf(':');
			if (colon <= 0) continue;
			var name = lines[i][..colon].Trim().ToLowerInvariant();
			// Hop-by-hop and the proxy secret: `Proxy-Authorization` is what authenticates the PLAYER to
			// this proxy and is meaningless upstream — forwarding it would hand the secret to the far end.
			if (name == "host" || name == "connection" || name == "keep-alive" || name == "proxy-connection"
				|| name == "proxy-authorization" || name == "upgrade" || name == "trailer" || name == "te") continue;
			sb.Append(lines[i]).Append("\r\n");
		}
		sb.Append("Connection: close\r\n\r\n");
		return sb.ToString();
	}

	private static Task Reply(Stream s, int code, string text)
		=> s.WriteAsync(Latin1.GetBytes(
			$"HTTP/1.1 {code} {text}\r\nConnection: close\r\nContent-Length: 0\r\n\r\n")).AsTask();

	public void Dispose()
	{
		_cts.Cancel();
		try { _listener.Stop(); } catch (SocketException) { }
		// Cancelling every handler's operations is not enough on its own — a connection can be parked on
		// a read right now. Closing the clients makes the next read on each one fail immediately.
		foreach (var client in _clients.Keys) client.Dispose();
	}

	/// <summary>A checked name: the addresses a connection may be made to, or the refusal and its
	/// reason.</summary>
	private readonly record struct Verdict(IPAddress[]? Addresses, bool Forbidden, string Reason);
}
