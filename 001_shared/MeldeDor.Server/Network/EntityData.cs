using System.Linq;
using Newtonsoft.Json;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

/// <summary>
/// The server's copy of shared entity data, and the rules for changing it.
///
/// Changes are checked against key length, value size and form, key count and a per-entity rate
/// limit. The checks take a timestamp rather than asking the clock, so callers decide
/// what time a change happened at.
/// </summary>
public sealed class EntityData
{
    /// <summary>Longest key accepted.</summary>
    public const int MaxKeyLength = 128;

    /// <summary>A value's own bytes as JSON. A cap, not a feature.</summary>
    public const int MaxValueBytes = 16 * 1024;

    /// <summary>Distinct keys on one entity.</summary>
    public const int MaxKeysPerEntity = 256;

    /// <summary>sustained changes a second one entity will accept; the burst that may pass at once is the whole count</summary>
    public const int MaxChangesPerSecond = 100;

    /// <summary>
    /// Checks a change against every rule and applies it when accepted.
    /// </summary>
    /// <returns>Null when the change is accepted, otherwise the reason to report.</returns>
    public string? Set(EntityDataKind kind, uint id, string key, string? json, long nowMs, bool own = false)
    {
        if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength)
        {
            return $"key must be 1..{MaxKeyLength} characters";
        }
        if (json != null && System.Text.Encoding.UTF8.GetByteCount(json) > MaxValueBytes)
        {
            return $"value of '{key}' is {System.Text.Encoding.UTF8.GetByteCount(json)} bytes as JSON, more than {MaxValueBytes}";
        }
        // the value goes out spliced into a JSON object, so it must be one well-formed JSON value
        try
        {
            if (json != null) System.Text.Json.JsonDocument.Parse(json).Dispose();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException)
        {
            return $"value of '{key}' is not one JSON value";
        }

        // An entity that has not been rate-limited yet starts with a full bucket.
        (EntityDataKind Kind, uint Id, bool Own) entity = (kind, id, own);
        lock (@lock)
        {
            double tokens;
            long last;
            if (!rate.TryGetValue(entity, out var bucket))
            {
                tokens = MaxChangesPerSecond;
                last = nowMs;
            }
            else
            {
                (tokens, last) = bucket;
            }

            // capped at the bucket's own size: an entity silent for an hour has not earned an hour on deposit
            tokens = Math.Min(MaxChangesPerSecond, tokens + Math.Max(0L, nowMs - last) * MaxChangesPerSecond / 1000.0);
            if (tokens < 1)
            {
                rate[entity] = (tokens, nowMs);
                return $"more than {MaxChangesPerSecond} changes a second on this entity";
            }
            if (!values.TryGetValue(entity, out var map))
            {
                values[entity] = map = new Dictionary<string, string>();
            }
            // a new key on a full entity is refused; replacing one is still allowed
            if (json != null && !map.ContainsKey(key) && map.Count >= MaxKeysPerEntity)
            {
                return $"more than {MaxKeysPerEntity} keys on this entity";
            }

            rate[entity] = (tokens - 1, nowMs);
            if (json == null)
            {
                map.Remove(key);
            }
            else
            {
                map[key] = json;
            }
            // every accepted change is queued for sending, removals included
            if (!pending.TryGetValue(entity, out var batch))
            {
                pending[entity] = batch = new Dictionary<string, string?>();
            }
            batch[key] = json; // null is the change: removed on the client too
        }
        return null;
    }

    public string? Get(EntityDataKind kind, uint id, string key, bool own = false)
    {
        lock (@lock)
        {
            return values.TryGetValue((kind, id, own), out Dictionary<string, string>? map) && map.TryGetValue(key, out string? json) ? json : null;
        }
    }

    /// <summary>Every key and value on one entity as a JSON object, or <c>null</c> for one that has none.</summary>
    public string? Snapshot(EntityDataKind kind, uint id, bool own = false)
    {
        lock (@lock)
        {
            return values.TryGetValue((kind, id, own), out Dictionary<string, string>? map) && map.Count > 0 ? Json(map.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value!))) : null;
        }
    }

    public bool HasPending
    {
        get
        {
            lock (@lock) return pending.Count > 0;
        }
    }

    /// <summary>
    /// Takes the changes accepted since the last call, one entry per changed entity, with the
    /// changed keys as a JSON object. A removed key has the value null.
    /// </summary>
    public List<(EntityDataKind Kind, uint Id, bool Own, string Json)> Drain()
    {
        lock (@lock)
        {
            List<(EntityDataKind Kind, uint Id, bool Own, string Json)> batch = pending
                .Select(kv => (kv.Key.Kind, kv.Key.Id, kv.Key.Own, Json: Json(kv.Value!)))
                .ToList();
            pending.Clear();
            return batch;
        }
    }

    /// <summary>Drops everything held for an entity that no longer exists, rate budget included.</summary>
    public void Remove(EntityDataKind kind, uint id)
    {
        lock (@lock)
        {
            foreach (bool own in new[] { false, true })
            {
                values.Remove((kind, id, own));
                pending.Remove((kind, id, own));
                rate.Remove((kind, id, own));
            }
        }
    }

    // raw JSON fragments, so the stored bytes go out exactly as the client wrote them
    private static string Json(IEnumerable<KeyValuePair<string, string>> map)
    {
        var object_ = new System.Text.StringBuilder("{");
        foreach (var (key, json) in map)
        {
            if (object_.Length > 1)
            {
                object_.Append(',');
            }
            object_.Append(JsonConvert.ToString(key)).Append(':').Append(json ?? "null");
        }
        return object_.Append('}').ToString();
    }

    private readonly Dictionary<(EntityDataKind Kind, uint Id, bool Own), Dictionary<string, string>> values = new();
    private readonly Dictionary<(EntityDataKind Kind, uint Id, bool Own), Dictionary<string, string?>> pending = new();
    private readonly Dictionary<(EntityDataKind Kind, uint Id, bool Own), (double Tokens, long Last)> rate = new();
    private readonly object @lock = new();
}
