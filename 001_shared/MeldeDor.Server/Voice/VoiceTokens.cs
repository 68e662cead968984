using System.Net;
using System.Security.Cryptography;

namespace MeldeDor.Server.Voice;

/// <summary>
///     One-shot association tokens for the voice socket.
/// </summary>
public sealed class VoiceTokens
{
    /// <summary>
    ///     How long an unredeemed token lives. Reissuing clears the previous one, so live
    ///     tokens are bounded by the active player count, never by connection volume.
    /// </summary>
    public const long LifetimeMs = 120_000;

    private readonly Func<long> clock;
    private readonly object gate = new();

    // The address is held in canonical (unmapped) form: the MeldeDor channel listens on
    // IPv6Any and sees an IPv4 player as ::ffff:a.b.c.d.
    private readonly Dictionary<uint, string> byPlayer = new();
    private readonly Dictionary<string, (uint playerId, IPAddress from, long expiresAt)> pending = new();

    public VoiceTokens(Func<long> clock = null)
    {
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    public int Pending
    {
        get
        {
            lock (gate)
                return pending.Count;
        }
    }

    /// <summary>
    ///     Issues a token for the player and revokes the one already issued to them.
    ///     `from` is the MeldeDor channel's observed address.
    /// </summary>
    public byte[] Issue(uint playerId, IPAddress from)
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        var key = Convert.ToHexString(bytes);

        lock (gate)
        {
            if (byPlayer.Remove(playerId, out var superseded))
                pending.Remove(superseded);

            pending[key] = (playerId, from == null ? null : Normalize(from), clock() + LifetimeMs);
            byPlayer[playerId] = key;
        }

        return bytes;
    }

    /// <summary>
    ///     Redeems and forgets the token. A token presented from the wrong address stays
    ///     pending until it expires or is reissued.
    /// </summary>
    public VoiceTokenResult TryRedeem(ReadOnlySpan<byte> token, IPAddress from, out uint playerId)
    {
        playerId = 0;
        if (token.Length != 16)
            return VoiceTokenResult.Malformed;

        var key = Convert.ToHexString(token);

        lock (gate)
        {
            if (!pending.TryGetValue(key, out var entry))
                return VoiceTokenResult.Unknown;

            if (entry.expiresAt <= clock())
            {
                Remove(key, entry.playerId);
                return VoiceTokenResult.Expired;
            }

            if (entry.from != null && (from == null || !entry.from.Equals(Normalize(from))))
                return VoiceTokenResult.WrongAddress;

            Remove(key, entry.playerId);
            playerId = entry.playerId;
            return VoiceTokenResult.Ok;
        }
    }

    /// <summary>Revokes the player's token — called when GameServer is told they left.</summary>
    public void Revoke(uint playerId)
    {
        lock (gate)
        {
            if (byPlayer.Remove(playerId, out var key))
                pending.Remove(key);
        }
    }

    internal static IPAddress Normalize(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    private void Remove(string key, uint playerId)
    {
        pending.Remove(key);
        byPlayer.Remove(playerId);
    }
}
