using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// JS ↔ C# bridge for the **ClientConfigs** plane — client config data staged
/// by JS in chunks and pushed to every client as `clientConfigsInit` events.
///
/// Wire protocol:
///   • JS→C#   `clientConfigs.setChunk` = {version, index, total, data} —
///             buffer one chunk of an incoming set.
///   • JS→C#   `clientConfigs.commit` = {version, total} — the set is
///             complete: promote the buffered chunks to the active set and
///             broadcast it to every currently-connected player.
///
/// A commit whose version or total disagrees with the buffered set is
/// rejected and the active set stays unchanged.
/// </summary>
public class ClientConfigsHandlers
{
    public const string ClientEventName = "clientConfigsInit";

    private readonly GameServer server;
    private readonly NodeBridge bridge;
    /// <summary>
    /// The store keeps no lock, so setChunk, commit and player-ready sends must not run at the same
    /// time.
    /// </summary>
    private readonly ClientConfigsStore store = new();

    public ClientConfigsHandlers(GameServer server, NodeBridge bridge)
    {
        this.server = server;
        this.bridge = bridge;
        // Players who become ready after a commit get the active set here. Players ready before
        // the first commit get it from the commit broadcast instead.
        this.server.OnPlayerReady += OnPlayerReady;
    }

    /// <summary>Register the two JS→C# clientConfigs.* handlers.</summary>
    public void RegisterAll()
    {
        bridge.RegisterHandler("clientConfigs.setChunk", HandleSetChunk);
        bridge.RegisterHandler("clientConfigs.commit", HandleCommit);
        Logger.Debug("ClientConfigs", "Handlers registered");
    }

    // ---- JS → C# ----------------------------------------------------------

    private object? HandleSetChunk(JObject args)
    {
        var version = (string?)args["version"] ?? string.Empty;
        // A missing index becomes -1, which AddChunk rejects as out of range.
        var index = (int?)args["index"] ?? -1;
        // A missing total becomes 0, which AddChunk rejects before touching the buffer.
        var total = (int?)args["total"] ?? 0;
        var data = (string?)args["data"];
        // Only a null data is rejected here. An empty data string is buffered like any other
        // chunk.
        if (version.Length == 0 || data == null)
        {
            Logger.Warning("ClientConfigs", "setChunk with missing version/data — ignored");
            return false;
        }
        var error = store.AddChunk(version, index, total, data);
        if (error != null)
        {
            Logger.Warning("ClientConfigs", $"setChunk rejected: {error}");
            return false;
        }
        return true;
    }

    private object? HandleCommit(JObject args)
    {
        var version = (string?)args["version"] ?? string.Empty;
        // A missing total becomes 0. It can never match a buffer, because buffers always hold at
        // least one slot.
        var total = (int?)args["total"] ?? 0;

        if (!store.TryCommit(version, total, out var error))
        {
            Logger.Warning("ClientConfigs", $"commit rejected: {error}");
            return false;
        }

        // Copying to a list fixes who gets the broadcast, even if the player set changes while
        // sending.
        var players = server.Players.ToList();
        Logger.Info("ClientConfigs", $"Committed config set v={version} ({total} chunks) — broadcasting to {players.Count} player(s)");
        foreach (var player in players)
            SendConfigs(player);
        return true;
    }

    // ---- C# → client (broadcast on commit / refresh on player-ready) ------

    /// <summary>
    /// A newly-ready player receives the full active set. No-op until a
    /// commit has been observed.
    /// </summary>
    private void OnPlayerReady(PlayerConnection player)
    {
        if (!store.HasConfigs) return;
        SendConfigs(player);
    }

    private void SendConfigs(PlayerConnection player)
    {
        // The array is read once. A commit during this loop swaps the field, but this player still
        // gets the whole old set, not a mix of two sets.
        var payloads = store.ActivePayloads;
        for (int i = 0; i < payloads.Count; i++)
            server.SendEventToPlayer(player.PlayerId, ClientEventName, payloads[i], 0, payloads[i].Length);
    }
}

/// <summary>
/// In-memory versioned-set cache — the versioning/commit protocol as a pure
/// state machine. Not thread-safe; this class keeps no lock.
/// </summary>
public sealed class ClientConfigsStore
{
    private string? incomingVersion;
    private string[]? incomingChunks;
    private int incomingReceived;

    // The ACTIVE set: pre-built, ready-to-send payloads — one per chunk —
    // each a compact [data,index,total,version] JSON array. Replaced wholesale
    // only on a clean TryCommit — never mutated or merged afterwards.
    private byte[][] activePayloads = Array.Empty<byte[]>();
    public string? ActiveVersion { get; private set; }
    public IReadOnlyList<byte[]> ActivePayloads => activePayloads;
    public bool HasConfigs => activePayloads.Length > 0;

    /// <summary>
    /// Buffer one chunk of an incoming set. Returns null on success, or a
    /// human-readable error (caller logs it).
    /// </summary>
    public string? AddChunk(string version, int index, int total, string data)
    {
        // This check runs before any reset, so an invalid total leaves a partial buffer intact.
        if (total <= 0)
            return $"invalid total {total}";

        // A different version (or total) discards any partial buffer — never
        // merge across a version change.
        if (incomingChunks == null || incomingVersion != version || incomingChunks.Length != total)
        {
            incomingVersion = version;
            incomingChunks = new string[total];
            incomingReceived = 0;
        }

        // The buffer reset above runs before this check. A chunk with a new version and a bad
        // index still discards the previous partial set.
        if (index < 0 || index >= total)
            return $"chunk index {index} out of range [0..{total})";

        // The first data for an index wins. A resend with different content is silently dropped.
        if (incomingChunks[index] != null)
            return null; // duplicate of an already-buffered chunk — idempotent no-op.

        incomingChunks[index] = data;
        // Only new indices are counted, so this reaches total only when every slot is filled.
        incomingReceived++;
        return null;
    }

    /// <summary>
    /// Promote the buffered set to active, or reject it. Returns true on
    /// success (active set replaced); otherwise false with a human-readable
    /// error — wrong version, total disagreement, or an incomplete buffer.
    /// </summary>
    public bool TryCommit(string version, int total, out string? error)
    {
        if (incomingChunks == null || incomingVersion != version)
        {
            error = $"commit for version '{version}' but buffered version is '{incomingVersion ?? "<none>"}'";
            return false;
        }
        // setChunk already drops the buffer on a total mismatch, so a commit
        // normally can't disagree — but an explicit check means a commit that
        // declares a different total than what was actually buffered can
        // never promote garbage/partial data.
        if (incomingChunks.Length != total)
        {
            error = $"commit expects {total} chunks but buffer holds {incomingChunks.Length}";
            return false;
        }
        // Example: total 3 with 2 received is rejected. The buffer is kept, so the missing chunk
        // can still arrive and the commit can be retried.
        if (incomingReceived != total)
        {
            error = $"commit with incomplete buffer: {incomingReceived}/{total} chunks received";
            return false;
        }

        // Every payload is built before the swap, so readers never see a half-built set.
        var payloads = new byte[total][];
        for (int i = 0; i < total; i++)
            payloads[i] = BuildChunkPayload(incomingChunks[i]!, i, total, version);

        activePayloads = payloads;
        ActiveVersion = version;
        incomingVersion = null;
        incomingChunks = null;
        incomingReceived = 0;
        error = null;
        return true;
    }

    /// <summary>One pre-built payload — compact [data, index, total, version] JSON array bytes.</summary>
    internal static byte[] BuildChunkPayload(string data, int index, int total, string version)
    {
        // Example: data "x", index 0, total 2, version "v1" gives the bytes of ["x",0,2,"v1"].
        JArray arr = new() { data, index, total, version };
        return System.Text.Encoding.UTF8.GetBytes(arr.ToString(Newtonsoft.Json.Formatting.None));
    }
}
