using System.Globalization;
using System.Runtime.InteropServices;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Sync;

/// <summary>
/// Model name hashes to the game's own model keys, asked of the executor. A key holds only for
/// the game process that gave it; key 0 means the model is not in this game.
/// </summary>
internal sealed class ModelKeys
{
    /// <summary>How long an ask waits for its answer before it goes out again.</summary>
    public const ulong AskAgainMs = 2000;

    /// <summary>The most hashes one ask carries.</summary>
    public const int AskMax = 64;

    readonly Dictionary<uint, ulong> _keys = new();
    readonly HashSet<uint> _wanted = new();
    readonly Dictionary<uint, ulong> _askedAt = new();

    /// <summary>A model's key arrived: its hash and its key (0: not in this game).</summary>
    public event Action<uint, ulong>? Resolved;

    /// <summary>A numeric model name is the game's key itself.</summary>
    public static bool TryRawKey(string name, out ulong key) =>
        ulong.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out key) && key != 0;

    /// <summary>The game's hash of a model name: one-at-a-time over the name in lower case.</summary>
    public static uint Hash(string name)
    {
        uint h = 0;
        foreach (var c in name.ToLowerInvariant())
        {
            h += (byte)c;
            h += h << 10;
            h ^= h >> 6;
        }

        h += h << 3;
        h ^= h >> 11;
        h += h << 15;
        return h;
    }

    public bool TryGet(uint hash, out ulong key) => _keys.TryGetValue(hash, out key) && key != 0;

    /// <summary>Asks for a model's key on the next pump, unless its answer is already known.</summary>
    public void Want(uint hash)
    {
        if (!_keys.ContainsKey(hash)) _wanted.Add(hash);
    }

    /// <summary>Sends the hashes not yet asked, or asked too long ago.</summary>
    public void Pump(GxSend send, bool live, ulong now)
    {
        if (!live) return;
        var due = _wanted.Where(h => !_askedAt.TryGetValue(h, out var at) || now - at >= AskAgainMs).Take(AskMax).ToArray();
        if (due.Length == 0 || !send(GxMessage.ModelKeys, MemoryMarshal.AsBytes(due.AsSpan()).ToArray(), 0)) return;
        foreach (var h in due) _askedAt[h] = now;
    }

    /// <summary>The executor's answer: a GxModelKey for each hash asked.</summary>
    public void OnKeys(ReadOnlySpan<byte> payload)
    {
        foreach (var k in MemoryMarshal.Cast<byte, GxModelKey>(payload))
        {
            if (!_wanted.Remove(k.Hash)) continue;
            _askedAt.Remove(k.Hash);
            _keys[k.Hash] = k.Key;
            Resolved?.Invoke(k.Hash, k.Key);
        }
    }

    /// <summary>Another game process: every key is asked again.</summary>
    public void Reset()
    {
        _keys.Clear();
        _wanted.Clear();
        _askedAt.Clear();
    }
}
