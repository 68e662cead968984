using System.Net;
using System.Net.Sockets;
using System.Text;
using MeldeDor.Server.Utils;
using MeldeDor.Server.Voice;

namespace MeldeDor.Server.Network;

/// <summary>
/// The entry channel on TCP gamePort: a plain HTTP/1.x responder, one request per
/// connection, every answer HTTP/1.0 with <c>Connection: close</c>.
///   GET  /info                     the server info JSON
///   POST /join                     a join token and the port of the player's shard
///   GET  /join/challenge           a nonce for a lobby login's proof
///   GET  /resources[/&lt;sha256&gt;]    the client files, under the resource rate limit
/// Anything else is a 404.
/// </summary>
public sealed class InfoListener : IDisposable
{
    private const int MaxHeadBytes = 8192;
    private const int MaxBodyBytes = 16384;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private readonly Func<ServerInfo> info;
    private readonly Func<string, IPAddress, (int Status, string Body)> join;
    private readonly Func<ResourceStore?> resources;
    private readonly RateLimit? resourceLimit;
    private readonly Func<IPAddress, (int Status, string Body)> challenge;
    private readonly List<TcpListener> listeners = new();
    private readonly CancellationTokenSource stop = new();

    public InfoListener(Func<ServerInfo> info, Func<string, IPAddress, (int Status, string Body)> join,
        Func<ResourceStore?> resources, RateLimit? resourceLimit, Func<IPAddress, (int Status, string Body)> challenge)
    {
        this.info = info;
        this.join = join;
        this.resources = resources;
        this.resourceLimit = resourceLimit;
        this.challenge = challenge;
    }

    /// <summary>The TCP port listened on; 0 before Start().</summary>
    public int Port { get; private set; }

    /// <summary>
    /// Listens as the game shards do (<see cref="Bind"/>): a loopback address on IPv4 and IPv6 loopback,
    /// the wildcard on both wildcards, any other address together with the other family's loopback. Port 0 takes an
    /// ephemeral port, which the second socket then shares.
    /// </summary>
    public void Start(IPAddress bind, int port)
    {
        var (v4, v6) = Bind.Pair(bind);
        foreach (var address in new[] { v4, v6 })
        {
            var listener = new TcpListener(address, Port == 0 ? port : Port);
            if (address.AddressFamily == AddressFamily.InterNetworkV6) listener.Server.DualMode = false;
            try
            {
                listener.Start();
            }
            catch (SocketException e) when (listeners.Count > 0)
            {
                Logger.Warning("Entry", $"not listening on {address}: {e.Message}");
                continue;
            }
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listeners.Add(listener);
            _ = AcceptLoop(listener);
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        foreach (var listener in listeners) listener.Stop();
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        timeout.CancelAfter(RequestTimeout);
        var ct = timeout.Token;
        var from = VoiceTokens.Normalize(((IPEndPoint)client.Client.RemoteEndPoint!).Address);

        try
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            int have = 0, headEnd;
            while ((headEnd = buffer.AsSpan(0, have).IndexOf("\r\n\r\n"u8)) < 0)
            {
                if (have >= MaxHeadBytes) return;
                if (have == buffer.Length) Array.Resize(ref buffer, have * 2);
                int n = await stream.ReadAsync(buffer.AsMemory(have), ct).ConfigureAwait(false);
                if (n == 0) return;
                have += n;
            }

            string[] head = Encoding.ASCII.GetString(buffer, 0, headEnd).Split("\r\n");
            string[] parts = head[0].Split(' ');
            string method = parts[0], target = parts.Length > 1 ? parts[1] : string.Empty;

            byte[] answer;
            if (method == "POST" && target == "/join")
            {
                int length = 0;
                foreach (string line in head.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(line[(colon + 1)..].Trim(), out length);
                }
                if (length > MaxBodyBytes)
                {
                    await stream.WriteAsync(ServerInfo.HttpResponse(413, Reason(413), "{\"ok\":false,\"reason\":\"bad_request\"}"), ct).ConfigureAwait(false);
                    return;
                }

                int bodyStart = headEnd + 4;
                if (buffer.Length < bodyStart + length) Array.Resize(ref buffer, bodyStart + length);
                while (have < bodyStart + length)
                {
                    int n = await stream.ReadAsync(buffer.AsMemory(have, bodyStart + length - have), ct).ConfigureAwait(false);
                    if (n == 0) return;
                    have += n;
                }
                var (status, json) = join(Encoding.UTF8.GetString(buffer, bodyStart, length), from);
                answer = ServerInfo.HttpResponse(status, Reason(status), json);
            }
            else if (method == "GET" && target == "/join/challenge")
            {
                var (status, json) = challenge(from);
                answer = ServerInfo.HttpResponse(status, Reason(status), json);
            }
            else if (target == "/resources" || target.StartsWith("/resources/", StringComparison.Ordinal))
            {
                // The request is read: the file's copy takes as long as the reader does.
                timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                await ServeResource(stream, head[0], from, ct).ConfigureAwait(false);
                return;
            }
            else
            {
                answer = info().HttpAnswer(buffer.AsSpan(0, have))!;
            }

            await stream.WriteAsync(answer, ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.Debug("Entry", $"request from {from} dropped: {e.Message}");
        }
    }

    private async Task ServeResource(NetworkStream stream, string requestLine, IPAddress from, CancellationToken ct)
    {
        var store = resources();
        if (store == null)
        {
            await stream.WriteAsync(ServerInfo.HttpResponse(404, Reason(404), "{\"error\":\"not found\"}"), ct).ConfigureAwait(false);
            return;
        }
        if (resourceLimit != null && !resourceLimit.Allow(from, Environment.TickCount64))
        {
            await stream.WriteAsync(ServerInfo.HttpResponse(429, Reason(429), "{\"error\":\"too many requests\"}"), ct).ConfigureAwait(false);
            return;
        }

        var reply = store.Handle(requestLine);
        await using var file = reply.File;
        long length = reply.Body?.Length ?? reply.Length;
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.0 {reply.Status} {reply.Reason}\r\nContent-Type: {reply.ContentType}\r\nContent-Length: {length}\r\nConnection: close\r\n\r\n"), ct).ConfigureAwait(false);
        if (reply.Body != null)
        {
            await stream.WriteAsync(reply.Body, ct).ConfigureAwait(false);
        }
        else if (file != null)
        {
            await file.CopyToAsync(stream, ct).ConfigureAwait(false);
        }
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        413 => "Payload Too Large",
        426 => "Upgrade Required",
        429 => "Too Many Requests",
        503 => "Service Unavailable",
        _ => "Error",
    };
}
