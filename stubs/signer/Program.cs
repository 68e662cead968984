// Stand-in for the lobby's signer, the local service on the player's machine that holds the
// player's key (the key the lobby's login token is bound to, its cnf.jwk), which does not run here.
// It does what the client asks of MELDEDOR_SIGN_URL (003_client LobbyLogin.cs) and no more: a POST
// {"m":"meldedor-join-pop.v1.<server>.<nonce>"} carrying the header x-meldedor-sign: <token> is
// answered {"sig":"<ES256 signature of m, base64url>"}; a wrong token gets 401, anything else 400.
//
//   dotnet run --project stubs/signer -- --key <player key: P-256 private key, PEM or JWK> --token <sign token> [--port <port>]
//
// It prints the URL to give the client as MELDEDOR_SIGN_URL.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using B64 = System.Buffers.Text.Base64Url;

namespace MeldeDor.Stubs.Signer;

internal static class Program
{
    const string Prefix = "meldedor-join-pop.v1.";

    static async Task<int> Main(string[] args)
    {
        string? keyFile = null, token = null;
        var port = 0;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--key": keyFile = args[i + 1]; break;
                case "--token": token = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
            }
        }

        if (keyFile is null || string.IsNullOrEmpty(token) || args.Length % 2 != 0)
        {
            Console.Error.WriteLine("usage: --key <P-256 private key, PEM or JWK> --token <sign token> [--port <port>]");
            return 2;
        }

        using var key = LoadKey(File.ReadAllText(keyFile));
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Console.WriteLine($"signer: http://127.0.0.1:{port}/sign");

        while (http.IsListening)
        {
            var context = await http.GetContextAsync();
            var response = context.Response;
            response.StatusCode = Answer(context.Request, key, token, out var reply);
            if (reply is not null)
            {
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(reply);
            }

            response.Close();
        }

        return 0;
    }

    /// <summary>The status, and the signature's JSON when it is 200.</summary>
    static int Answer(HttpListenerRequest request, ECDsa key, string token, out byte[]? reply)
    {
        reply = null;
        if (request.HttpMethod != "POST")
        {
            return 405;
        }

        if (request.Headers["x-meldedor-sign"] != token)
        {
            Log("refused: wrong sign token");
            return 401;
        }

        try
        {
            using var body = JsonDocument.Parse(request.InputStream);
            var m = body.RootElement.GetProperty("m").GetString();
            if (m is null || !m.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return 400;
            }

            var sig = key.SignData(Encoding.ASCII.GetBytes(m), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            reply = JsonSerializer.SerializeToUtf8Bytes(new { sig = B64.EncodeToString(sig) });
            Log("signed " + m);
            return 200;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return 400;
        }
    }

    /// <summary>A P-256 private key from PEM (PKCS#8 or SEC1) or from a JWK with its "d".</summary>
    static ECDsa LoadKey(string text)
    {
        var key = ECDsa.Create();
        if (text.TrimStart().StartsWith('{'))
        {
            using var jwk = JsonDocument.Parse(text);
            var root = jwk.RootElement;
            string Part(string name) => root.GetProperty(name).GetString()!;
            if (Part("kty") != "EC" || Part("crv") != "P-256")
            {
                throw new InvalidDataException("not a P-256 key");
            }

            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = B64.DecodeFromChars(Part("x")), Y = B64.DecodeFromChars(Part("y")) },
                D = B64.DecodeFromChars(Part("d")),
            });
        }
        else
        {
            key.ImportFromPem(text);
        }

        if (key.KeySize != 256)
        {
            throw new InvalidDataException("not a P-256 key");
        }

        return key;
    }

    static void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [stand-in signer] {text}");
}
