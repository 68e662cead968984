using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network;

/// <summary>
/// Complete verification of the Join Pass.
/// All or nothing. On any failure the caller must close the connection and
/// send no reply: no word back to an unauthenticated peer.
///
/// <para>
/// State: it incorporates a nonce cache (anti-replay, <see cref="JoinChallenges"/>)
/// and the keyset. Without a server identity
/// (<c>serverId</c> null or empty), every verification
/// is rejected: no acceptance without knowing the server identity.
/// </para>
/// </summary>
public sealed class LobbyJoinVerifier
{
    public const int MaxTokenChars = 4096;
    public const long MaxLifetimeS = 7L * 24 * 3600;
    public const long SkewS = 30;

    // Prefix of the PoP signed message. Concatenated with the server identity and the nonce.
    public const string PopPrefix = "meldedor-join-pop.v1.";

    private readonly LobbyKeys keys;
    private readonly JoinChallenges challenges;
    private readonly Func<string> serverId;
    private readonly Func<long> unixNow;

    /// <param name="keys">Keyset.</param>
    /// <param name="challenges">Nonce cache (anti-replay).</param>
    /// <param name="serverId">Announced URL of this server (stable key of the PoP message).</param>
    public LobbyJoinVerifier(LobbyKeys keys, JoinChallenges challenges, Func<string> serverId,
        Func<long>? unixNow = null)
    {
        this.keys = keys;
        this.challenges = challenges;
        this.serverId = serverId;
        this.unixNow = unixNow ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Keyset of the verifier, exposed so other parts of the server use the same one.
    /// </summary>
    public LobbyKeys Keys => keys;

    public readonly record struct Result(string Login, string LobbyId, string Code)
    {
        public bool Ok => Code.Length == 0;
    }

    /// <summary>
    /// Verifies token + PoP. Never throws: any anomaly is an error with code.
    /// Success returns login and lobby id of the player.
    /// </summary>
    public Result Verify(string? token, string? nonce, string? popSig)
    {
        try
        {
            return VerifyCore(token, nonce, popSig);
        }
        catch (Exception)
        {
            // Defensive barrier: no exception can lead to acceptance.
            return Fail("exception");
        }
    }

    private static Result Fail(string code) => new(string.Empty, string.Empty, code);

    internal static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object
        && o.TryGetProperty(name, out var p)
        && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;

    private static bool Int(JsonElement o, string name, out long value)
    {
        value = 0;
        return o.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt64(out value);
    }

    private Result VerifyCore(string? token, string? nonce, string? popSig)
    {
        if (string.IsNullOrEmpty(token)) return Fail("no_token");
        if (token.Length > MaxTokenChars) return Fail("too_long");

        var parts = token.Split('.');
        if (parts.Length != 3 || parts.Any(p => p.Length == 0)) return Fail("format");

        byte[]? header = Base64Url.Decode(parts[0]);
        byte[]? payload = Base64Url.Decode(parts[1]);
        byte[]? sig = Base64Url.Decode(parts[2]);
        if (header is null || payload is null || sig is null) return Fail("format");

        // Parser options: no duplicate properties, max 8 levels.
        var docOpts = new JsonDocumentOptions { AllowDuplicateProperties = false, MaxDepth = 8 };
        using JsonDocument hDoc = JsonDocument.Parse(header, docOpts);
        using JsonDocument pDoc = JsonDocument.Parse(payload, docOpts);
        JsonElement h = hDoc.RootElement;
        JsonElement p = pDoc.RootElement;
        if (h.ValueKind != JsonValueKind.Object || p.ValueKind != JsonValueKind.Object)
            return Fail("format");

        // alg before anything else. "none" and HS256 do not even get to select the
        // key; the constant ES256 is never lifted from the token.
        if (Str(h, "alg") != "ES256") return Fail("alg");

        // kid → key from the keyset.
        string? kid = Str(h, "kid");
        ECDsa? jtk = string.IsNullOrEmpty(kid) ? null : keys.Get(kid);
        if (jtk is null) return Fail("kid");

        // Signature over the bytes in transit: ASCII(B64U(header))+"."+ASCII(B64U(payload)).
        // VerifyData hashes internally (SHA-256); r||s 64 bytes.
        if (sig.Length != 64) return Fail("sig_len");
        byte[] signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!jtk.VerifyData(signingInput, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return Fail("sig");

        // Authenticated claims.
        if (Str(p, "iss") != "meldedor-lobby") return Fail("iss");
        if (!Int(p, "iat", out long iat) || !Int(p, "exp", out long exp)
            || exp <= iat || exp - iat > MaxLifetimeS)
            return Fail("time");
        long now = unixNow();
        if (iat > now + SkewS || now > exp + SkewS) return Fail("time");
        if (p.TryGetProperty("nbf", out _))
        {
            if (!Int(p, "nbf", out long nbf) || now < nbf - SkewS)
                return Fail("time");
        }

        string? sub = Str(p, "sub");
        string? name = Str(p, "name");
        if (string.IsNullOrEmpty(sub) || sub.Length > 20 || !sub.All(char.IsAsciiDigit)
            || string.IsNullOrEmpty(name) || name.Length > 64
            || name.Any(char.IsControl))
            return Fail("claims");

        // cnf.jwk: from the SIGNED payload.
        if (!p.TryGetProperty("cnf", out var cnf) || cnf.ValueKind != JsonValueKind.Object
            || !cnf.TryGetProperty("jwk", out var jwk))
            return Fail("cnf");
        using ECDsa? spk = LobbyKeys.ImportP256(jwk);
        if (spk is null) return Fail("cnf");

        // PoP: proof of possession of spk over PopPrefix || serverId || "." || nonce.
        string? sid = serverId();
        if (string.IsNullOrEmpty(sid)) return Fail("no_server_id");
        byte[]? pop = Base64Url.Decode(popSig);
        if (string.IsNullOrEmpty(nonce) || pop is null) return Fail("no_pop");
        // One-shot nonce (anti-replay): an unknown or already used nonce is rejected
        // before the PoP gets examined.
        if (!challenges.TryConsume(nonce)) return Fail("nonce");
        if (pop.Length != 64) return Fail("pop_sig_len");
        byte[] popMsg = Encoding.ASCII.GetBytes(PopPrefix + sid + "." + nonce);
        if (!spk.VerifyData(popMsg, pop, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return Fail("pop_sig");

        return new Result(name!, sub!, string.Empty);
    }
}
