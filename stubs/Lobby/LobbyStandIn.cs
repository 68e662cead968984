// Stand-in for the MeldeDor lobby (server list and sign-in service), which does not run here.
// It does the lobby's part of each link the game server has with it: it takes heartbeats from the
// server holding its token and names that server, publishes its key set, and signs players' login tokens.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using B64 = System.Buffers.Text.Base64Url;

namespace MeldeDor.Stubs.Lobby;

public sealed class LobbyStandIn : IDisposable
{
    public const string Kid = "lobby-key-1";

    private readonly HttpListener http = new();
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string serverToken;
    private readonly string serverId;
    private readonly List<JsonElement> beats = new();

    /// <param name="serverToken">The token a listed server beats with.</param>
    /// <param name="serverId">What the lobby calls that server.</param>
    /// <param name="port">The loopback port it answers on; 0 takes a free one.</param>
    public LobbyStandIn(string serverToken, string serverId, int port = 0)
    {
        this.serverToken = serverToken;
        this.serverId = serverId;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        http.Prefixes.Add(Url + "/");
        http.Start();
        _ = Serve();
    }

    public string Url { get; }

    /// <summary>The heartbeat bodies taken so far.</summary>
    public IReadOnlyList<JsonElement> Beats { get { lock (beats) return beats.ToList(); } }

    /// <summary>Writes the lobby's public key set, as servers read it.</summary>
    public void WriteKeys(string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(new { keys = new[] { Jwk(key, Kid) } }));
    }

    /// <summary>A login token (ES256 JWT) for the account, bound to the player's key.</summary>
    public string IssueLogin(string sub, string name, ECDsa playerKey)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string header = B64.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "JWT", kid = Kid }));
        string payload = B64.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            iss = "meldedor-lobby", iat = now, exp = now + 3600, sub, name, cnf = new { jwk = Jwk(playerKey, null) },
        }));
        byte[] sig = key.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return header + "." + payload + "." + B64.EncodeToString(sig);
    }

    private static Dictionary<string, string> Jwk(ECDsa k, string? kid)
    {
        var q = k.ExportParameters(false).Q;
        var jwk = new Dictionary<string, string> { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = B64.EncodeToString(q.X), ["y"] = B64.EncodeToString(q.Y) };
        if (kid != null) jwk["kid"] = kid;
        return jwk;
    }

    private async Task Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext context;
            try { context = await http.GetContextAsync(); }
            catch (Exception) { return; }

            var request = context.Request;
            var response = context.Response;
            if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/api/servers/heartbeat")
                response.StatusCode = 404;
            else if (request.Headers["Authorization"] != "Bearer " + serverToken)
                response.StatusCode = 401;
            else
            {
                using var body = await JsonDocument.ParseAsync(request.InputStream);
                lock (beats) beats.Add(body.RootElement.Clone());
                byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new { serverId, interval = 1 });
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(reply);
            }
            response.Close();
        }
    }

    public void Dispose()
    {
        http.Close();
        key.Dispose();
    }
}
