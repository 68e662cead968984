using System.Net;
using System.Security.Cryptography;
using MeldeDor.Server.Voice;

namespace MeldeDor.Server.Network;

/// <summary>
///     The nonces of GET /join/challenge: a lobby login signs one with its key to prove it is
///     presented here and now. Each nonce is good once and for a short while.
/// </summary>
public sealed class JoinChallenges
{
    private readonly Func<long> clock;
    private readonly long lifetimeMs;
    private readonly int perAddress;
    private readonly object gate = new();

    private readonly Dictionary<string, (IPAddress from, long expiresAt)> pending = new();

    /// <param name="clock">Milliseconds; null is Environment.TickCount64.</param>
    /// <param name="lifetimeMs">How long a nonce stays good.</param>
    /// <param name="perAddress">Live nonces one address may hold at once.</param>
    public JoinChallenges(Func<long>? clock, long lifetimeMs, int perAddress)
    {
        this.clock = clock ?? (() => Environment.TickCount64);
        this.lifetimeMs = lifetimeMs;
        this.perAddress = perAddress;
    }

    /// <summary>A fresh nonce (32 hex characters), or null when the address already holds its share.</summary>
    public string? Issue(IPAddress from)
    {
        from = VoiceTokens.Normalize(from);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        lock (gate)
        {
            long now = clock();
            JoinTokens.Prune(pending, now, e => e.expiresAt);

            if (pending.Values.Count(v => v.from.Equals(from)) >= perAddress)
                return null;

            pending[nonce] = (from, now + lifetimeMs);
        }

        return nonce;
    }

    /// <summary>Uses the nonce up. False when it was never issued, is already used, or has expired.</summary>
    public bool TryConsume(string nonce)
    {
        lock (gate)
            return pending.Remove(nonce, out var entry) && entry.expiresAt > clock();
    }
}
