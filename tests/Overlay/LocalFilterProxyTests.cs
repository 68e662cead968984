using System.Net;
using System.Net.Sockets;
using System.Text;
using MeldeDor.Client;

namespace MeldeDor.Tests.Overlay;

public class LocalFilterProxyTests
{
    // Names resolve through the proxy's seam; the public answer (RFC 5737, data only) is dialled
    // through its connector seam to an echo listener on 127.0.0.1, so no traffic leaves loopback.
    private static readonly Dictionary<string, string> Dns = new()
    {
        ["game.example"] = "203.0.113.10",
        ["printer.example"] = "192.168.1.20",
    };

    private static async Task<(string Reply, string Echo, List<IPEndPoint> Dialled)> Connect(string target, bool auth = true)
    {
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var dialled = new List<IPEndPoint>();
        using var proxy = new LocalFilterProxy
        {
            AllowedHosts = ["game.example", "printer.example", "nowhere.example", "10.0.0.5"],
            Resolver = (host, _) => Task.FromResult(Dns.TryGetValue(host, out var a) ? new[] { IPAddress.Parse(a) } : []),
            Connector = async (endpoint, ct) =>
            {
                lock (dialled) dialled.Add(endpoint);
                var accept = echo.AcceptTcpClientAsync(ct);
                var c = new TcpClient();
                await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)echo.LocalEndpoint).Port, ct);
                var far = await accept;
                _ = Task.Run(async () =>
                {
                    using (far)
                    {
                        var b = new byte[4];
                        var n = await far.GetStream().ReadAsync(b);
                        await far.GetStream().WriteAsync(b.AsMemory(0, n));
                    }
                });
                return c.GetStream();
            },
        };
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
            var s = client.GetStream();
            var key = Convert.ToBase64String(Encoding.UTF8.GetBytes("meldedor:" + proxy.Secret));
            await s.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {target} HTTP/1.1\r\nHost: {target}\r\n" +
                (auth ? $"Proxy-Authorization: Basic {key}\r\n" : "") + "\r\n"));
            var reply = await ReadUntil(s, "\r\n\r\n");
            var echoed = "";
            if (reply.Contains(" 200 "))
            {
                await s.WriteAsync("ping"u8.ToArray());
                echoed = await ReadUntil(s, "ping");
            }
            return (reply.Split("\r\n")[0], echoed, dialled);
        }
        finally { echo.Stop(); }
    }

    private static async Task<string> ReadUntil(NetworkStream s, string end)
    {
        var text = new StringBuilder();
        var b = new byte[256];
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (!text.ToString().Contains(end))
        {
            var n = await s.ReadAsync(b, cts.Token);
            if (n == 0) break;
            text.Append(Encoding.ASCII.GetString(b, 0, n));
        }
        return text.ToString();
    }

    [Fact]
    public async Task AnAllowedHostIsTunnelledToTheAddressItWasJudgedBy()
    {
        var (reply, echo, dialled) = await Connect("game.example:443");
        Assert.Equal("HTTP/1.1 200 Connection Established", reply);
        Assert.Equal("ping", echo);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.10"), 443), Assert.Single(dialled));
    }

    [Theory]
    [InlineData("printer.example:443", "403")]   // a name that resolves into the LAN
    [InlineData("10.0.0.5:443", "403")]          // a LAN literal, even on the list
    [InlineData("127.0.0.1:80", "403")]          // off the list and loopback
    [InlineData("other.example:443", "403")]     // off the list: not even resolved
    [InlineData("game.example:22", "403")]       // not a web port
    [InlineData("nowhere.example:443", "502")]   // on the list, with no answer
    public async Task RefusedTargetsAreNeverDialled(string target, string status)
    {
        var (reply, _, dialled) = await Connect(target);
        Assert.StartsWith("HTTP/1.1 " + status, reply);
        Assert.Empty(dialled);
    }

    [Fact]
    public async Task APlainRequestGoesUpstreamAloneAndASecondOneOnTheConnectionDoesNot()
    {
        var far = new TcpListener(IPAddress.Loopback, 0);
        far.Start();
        using var proxy = new LocalFilterProxy
        {
            Resolver = (host, _) => Task.FromResult(new[] { IPAddress.Parse(Dns[host]) }),
            Connector = async (_, ct) =>
            {
                var c = new TcpClient();
                await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)far.LocalEndpoint).Port, ct);
                return c.GetStream();
            },
        };
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var request = "GET http://game.example/a HTTP/1.1\r\nHost: game.example\r\nProxy-Authorization: Basic "
            + Convert.ToBase64String(Encoding.UTF8.GetBytes("meldedor:" + proxy.Secret)) + "\r\n\r\n";
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(request + request.Replace("/a ", "/b ")));

        // The far end answers the first request and closes its side; what reaches it up to the proxy's close is all it got.
        using var upstream = await far.AcceptTcpClientAsync();
        var s = upstream.GetStream();
        var got = await ReadUntil(s, "\r\n\r\n");
        await s.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        upstream.Client.Shutdown(SocketShutdown.Send);
        got += await ReadUntil(s, "GET /b");
        far.Stop();
        Assert.Equal("GET /a HTTP/1.1\r\nHost: game.example\r\nConnection: close\r\n\r\n", got);
    }

    [Fact]
    public async Task ARequestWithoutTheSecretIsRefused()
    {
        var (reply, _, dialled) = await Connect("game.example:443", auth: false);
        Assert.StartsWith("HTTP/1.1 407", reply);
        Assert.Empty(dialled);
    }
}
