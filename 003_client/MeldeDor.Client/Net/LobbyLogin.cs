using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MeldeDor.Client.Net;

/// <summary>
/// Join-proof credential read from the MELDEDOR_-prefixed environment and then cleared from it.
/// </summary>
internal sealed record LobbyLoginEnv(string Token, string ServerId, string SignUrl, string SignToken) {
    private static readonly object Gate = new();
    private static bool _read;
    private static LobbyLoginEnv? _current;

    internal const string TokenVar = "MELDEDOR_LOBBY_TOKEN";
    internal const string ServerIdVar = "MELDEDOR_SERVER_ID";
    internal const string SignUrlVar = "MELDEDOR_SIGN_URL";
    internal const string SignTokenVar = "MELDEDOR_SIGN_TOKEN";

    /// <summary>
    /// Reads the four join-proof variables once per process, then clears them from this environment so later child processes do not inherit them.
    /// </summary>
    public static LobbyLoginEnv? Current {
        get {
            lock (Gate) {
                if (!_read) {
                    _read = true;
                    _current = Read(Environment.GetEnvironmentVariable);
                    foreach (var name in new[] { TokenVar, ServerIdVar, SignUrlVar, SignTokenVar }) Environment.SetEnvironmentVariable(name, null);
                }

                return _current;
            }
        }
    }

    /// <summary>
    /// Parses only complete join-proof credentials, so partial deployment state remains guest rather than half-authenticated.
    /// </summary>
    public static LobbyLoginEnv? Read(Func<string, string?> get) {
        var token = (get(TokenVar) ?? string.Empty).Trim();
        var server = (get(ServerIdVar) ?? string.Empty).Trim();
        var signer = (get(SignUrlVar) ?? string.Empty).Trim();
        var signToken = (get(SignTokenVar) ?? string.Empty).Trim();
        return token.Length > 0 && server.Length > 0 && signer.Length > 0 && signToken.Length > 0 ? new(token, server, signer, signToken) : null;
    }
}

/// <summary>
/// Fresh join proof retrieved by the client before UDP admission.
/// </summary>
internal readonly record struct LobbyProof(string Token, string Nonce, string Sig);

/// <summary>
/// Obtains a fresh proof from the local signer; missing configuration, signer failure, unexpected challenge, or any exception deliberately remains guest.
/// </summary>
internal static class LobbyLogin {
    private static readonly HttpClient Signer = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };

    internal static async Task<LobbyProof?> ProveAsync(HttpClient http, string entry, LobbyLoginEnv env, Action<string> log, HttpClient? signer = null) {
        try {
            if (!IsLocalSigner(env.SignUrl)) {
                log("lobby login: guest (sign_url)");
                return null;
            }

            using var challengeResponse = await http.GetAsync(entry + "/join/challenge");
            if (challengeResponse.StatusCode != HttpStatusCode.OK) {
                log($"lobby login: guest (challenge {(int)challengeResponse.StatusCode})");
                return null;
            }

            using var challenge = JsonDocument.Parse(await challengeResponse.Content.ReadAsStringAsync());
            var nonce = Text(challenge.RootElement, "nonce");
            var server = Text(challenge.RootElement, "serverId");
            if (nonce is not { Length: >= 16 and <= 128 } || server is null) {
                log("lobby login: guest (challenge_format)");
                return null;
            }

            if (!string.Equals(server, env.ServerId, StringComparison.Ordinal)) {
                log("lobby login: guest (server_mismatch)");
                return null;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, env.SignUrl) { Content = new StringContent(JsonSerializer.Serialize(new { m = "meldedor-join-pop.v1." + server + "." + nonce }), Encoding.UTF8, "application/json") };
            request.Headers.TryAddWithoutValidation("x-meldedor-sign", env.SignToken);
            using var signed = await (signer ?? Signer).SendAsync(request);
            if (signed.StatusCode != HttpStatusCode.OK) {
                log($"lobby login: guest (sign {(int)signed.StatusCode})");
                return null;
            }

            using var proof = JsonDocument.Parse(await signed.Content.ReadAsStringAsync());
            var sig = Text(proof.RootElement, "sig");
            if (sig is not { Length: 86 }) {
                log("lobby login: guest (sig_format)");
                return null;
            }

            return new(env.Token, nonce, sig);
        }
        catch (Exception exception) {
            log("lobby login: guest (" + exception.GetType().Name + ")");
            return null;
        }
    }

    private static string? Text(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only a plain-HTTP 127.0.0.1 URL with an explicit non-default port is accepted as the signer; any other value leaves the client as a guest.
    /// </summary>
    internal static bool IsLocalSigner(string url) => Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttp && parsed.Host == "127.0.0.1" && !parsed.IsDefaultPort;
}
