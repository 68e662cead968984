using System.Net;
using System.Security.Cryptography;
using MeldeDor.Server.Voice;

namespace MeldeDor.Server.Network;

/// <summary>Who a join token was issued to: the normalised hardware id, the lobby login and the lobby account id.</summary>
public sealed record JoinIdentity(string Serial, string Login, string LobbyId);

/// <summary>
///     One-shot join tokens: /join issues one, the shard connection request presents
///     it. A token is bound to the address it was issued to and to its shard, and lives 30 s.
/// </summary>
public sealed class JoinTokens
{
    /// <summary>How long an unredeemed token lives (the "expiresIn" of the /join answer).</summary>
    public const long LifetimeMs = 30_000;

    /// <summary>Live tokens at most; past it /join answers busy.</summary>
    public const int MaxPending = 4096;

    private readonly Func<long> clock;
    private readonly object gate = new();

    // The address is held in canonical (unmapped) form, as VoiceTokens does.
    private readonly Dictionary<string, (IPAddress from, int shard, JoinIdentity identity, long expiresAt)> pending = new();

    public JoinTokens(Func<long>? clock = null)
    {
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    /// <summary>Tokens issued and neither taken nor expired.</summary>
    public int Pending
    {
        get
        {
            lock (gate)
            {
                Prune();
                return pending.Count;
            }
        }
    }

    /// <summary>A new token (32 hex characters) for the address and shard, or null when too many are live.</summary>
    public string? Issue(IPAddress from, int shard, string serial, string login, string lobbyId)
    {
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        lock (gate)
        {
            Prune();
            if (pending.Count >= MaxPending)
                return null;

            pending[key] = (VoiceTokens.Normalize(from), shard, new JoinIdentity(serial, login, lobbyId), clock() + LifetimeMs);
        }

        return key;
    }

    /// <summary>
    ///     Redeems and forgets the token. A token presented from another address or on another
    ///     shard stays pending until it expires.
    /// </summary>
    public bool TryTake(string? token, IPAddress from, int shard, out JoinIdentity identity)
    {
        identity = null!;
        if (string.IsNullOrEmpty(token))
            return false;

        lock (gate)
        {
            if (!pending.TryGetValue(token, out var entry))
                return false;

            if (entry.expiresAt <= clock())
            {
                pending.Remove(token);
                return false;
            }

            if (entry.shard != shard || !entry.from.Equals(VoiceTokens.Normalize(from)))
                return false;

            pending.Remove(token);
            identity = entry.identity;
            return true;
        }
    }

    private void Prune() => Prune(pending, clock(), e => e.expiresAt);

    /// <summary>Forgets the entries whose time is up (JoinChallenges sweeps its nonces with it too).</summary>
    internal static void Prune<T>(Dictionary<string, T> entries, long now, Func<T, long> expiresAt)
    {
        foreach (var key in entries.Where(kv => expiresAt(kv.Value) <= now).Select(kv => kv.Key).ToList())
            entries.Remove(key);
    }
}
