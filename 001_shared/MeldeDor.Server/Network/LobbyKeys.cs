using System.Security.Cryptography;
using System.Text.Json;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network;

/// <summary>
/// The lobby's public keys, the ones its login tokens are signed with, read from a JWK set:
/// <c>{"keys":[{"kid":"…","kty":"EC","crv":"P-256","x":"…","y":"…"}]}</c>.
/// An empty set keeps lobby logins off.
/// </summary>
public sealed class LobbyKeys
{
    private readonly Dictionary<string, ECDsa> byKid;

    private LobbyKeys(Dictionary<string, ECDsa> byKid)
    {
        this.byKid = byKid;
    }

    public int Count => byKid.Count;

    /// <summary>The key of that id, owned by the set; null when there is none.</summary>
    public ECDsa? Get(string kid) => byKid.TryGetValue(kid, out var key) ? key : null;

    /// <summary>
    /// Reads the set. A missing or unreadable file gives an empty set: the server runs on with
    /// lobby logins off. A key that is not a P-256 public key is left out.
    /// </summary>
    public static LobbyKeys Load(string path)
    {
        var keys = new Dictionary<string, ECDsa>(StringComparer.Ordinal);
        if (!File.Exists(path))
        {
            Logger.Info("Lobby", $"no lobby keys at {path}: lobby logins are off, every player joins as a guest");
            return new LobbyKeys(keys);
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("keys", out var list)
                || list.ValueKind != JsonValueKind.Array)
                throw new JsonException("no \"keys\" array");

            foreach (var jwk in list.EnumerateArray())
            {
                string? kid = LobbyJoinVerifier.Str(jwk, "kid");
                ECDsa? key = string.IsNullOrEmpty(kid) || keys.ContainsKey(kid) ? null : ImportP256(jwk);
                if (key is null)
                    Logger.Warning("Lobby", $"{path}: key '{kid}' is not a P-256 public key with a unique kid: left out");
                else
                    keys[kid!] = key;
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            Logger.Warning("Lobby", $"{path}: not a JWK set ({e.Message}): lobby logins are off");
            return new LobbyKeys(new Dictionary<string, ECDsa>());
        }

        Logger.Info("Lobby", $"{keys.Count} lobby key(s) from {path}");
        return new LobbyKeys(keys);
    }

    /// <summary>A P-256 public key from its JWK (kty EC, crv P-256, x and y of 32 bytes each); null when it is not one.
    /// The caller disposes it.</summary>
    public static ECDsa? ImportP256(JsonElement jwk)
    {
        if (LobbyJoinVerifier.Str(jwk, "kty") != "EC" || LobbyJoinVerifier.Str(jwk, "crv") != "P-256") return null;

        byte[]? x = Base64Url.Decode(LobbyJoinVerifier.Str(jwk, "x"));
        byte[]? y = Base64Url.Decode(LobbyJoinVerifier.Str(jwk, "y"));
        if (x is not { Length: 32 } || y is not { Length: 32 }) return null;

        try
        {
            // Importing checks that the point lies on the curve.
            return ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
