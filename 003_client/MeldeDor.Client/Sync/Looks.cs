using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>
/// Remote players' and server peds' looks, from their sync data (<see cref="Look.DataKey"/>), written
/// to the executor for the slots shown: <c>player.setSlotLook</c> or <c>ped.setSlotLook</c> with the
/// slot and the three cells, once each time the slot is shown. The local player's own look is read from
/// the game (<c>player.getLook</c>) for the server.
/// </summary>
internal sealed class Looks(Action<string> log)
{
    /// <summary>The time a player's new body, taken for a new model, is given to show before it is dressed.</summary>
    public const ulong RemadeHoldMs = 250;

    /// <summary>One look: the packed cells, the facet cell and the model's name cell.</summary>
    public readonly record struct Block(ulong C0, ulong C1, ulong C2);

    private readonly Dictionary<(GxHandleKind Kind, uint Id), Block> _looks = new();
    private readonly Dictionary<(GxHandleKind Kind, uint Id), (int Slot, Block Look)> _painted = new();
    private readonly Dictionary<uint, ulong> _remadeUntil = new();

    /// <summary>The call id of the local player's look read: no other reader's ids have bits 31 and 30 both.</summary>
    public const uint OwnCall = 0xC0000000;

    /// <summary>How often the local player's look is read: longer than the server's GameServer.LookIntervalMs, so it takes each one sent.</summary>
    public const ulong OwnEveryMs = 750;

    private ulong? _ownAskedAt;
    private Block? _ownSent;

    /// <summary>Takes an entity's look; the model a remote player's look declares, else 0.</summary>
    public ulong OnData(EntityDataKind kind, uint id, uint localPlayerId, JsonNode? value)
    {
        if (kind == EntityDataKind.Player && id == localPlayerId) return 0;
        var key = (kind == EntityDataKind.Ped ? GxHandleKind.ServerPed : GxHandleKind.RemotePlayer, id);
        var parts = (value as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).ToArray();
        if (!Look.TryParse(parts, out var c0, out var c1, out var c2))
        {
            if (value is not null) log($"look of {kind} {id} ignored: not a valid look");
            _looks.Remove(key);
            return 0;
        }

        _looks[key] = new Block(c0, c1, c2);
        return kind == EntityDataKind.Player ? c2 : 0;
    }

    /// <summary>A player's slot was taken again for a new model: the new body is dressed once it shows.</summary>
    public void Remade(uint playerId, ulong nowMs)
    {
        _painted.Remove((GxHandleKind.RemotePlayer, playerId));
        _remadeUntil[playerId] = nowMs + RemadeHoldMs;
    }

    /// <summary>Forgets what was written, so every shown look is written again.</summary>
    public void Reset()
    {
        _painted.Clear();
        _remadeUntil.Clear();
    }

    public void Clear()
    {
        _looks.Clear();
        (_ownAskedAt, _ownSent) = (null, null);
        Reset();
    }

    /// <summary>Asks the game for the local player's look: at once after <see cref="Clear"/>, then once per <see cref="OwnEveryMs"/>.</summary>
    public void AskOwn(ulong nowMs, GxSend send)
    {
        if (_ownAskedAt is { } at && nowMs < at + OwnEveryMs) return;
        var call = NativeCalls.Encode("player.getLook", [Gx.Handle((uint)GxHandleKind.LocalPlayer, 0)], true, 3, 0);
        if (send(GxMessage.CallForResult, call, OwnCall)) _ownAskedAt = nowMs;
    }

    /// <summary>The game's answer to <see cref="AskOwn"/> (false for another call's): the look goes to
    /// <paramref name="send"/> when it differs from the last one sent.</summary>
    public unsafe bool OnOwn(uint callId, ReadOnlySpan<byte> payload, Action<Block> send)
    {
        if (callId != OwnCall) return false;
        if (!MemoryMarshal.TryRead(payload, out GxResult result) || result.Status != 0) return true;
        var c = MemoryMarshal.Cast<byte, ulong>(payload[sizeof(GxResult)..]);
        if (c.Length >= 3 && new Block(c[0], c[1], c[2]) is var look && look != _ownSent)
        {
            _ownSent = look;
            send(look);
        }

        return true;
    }

    public void Pump(ulong nowMs, GxSend send, Func<GxHandleKind, uint, (int Slot, bool Shown)?> slotOf)
    {
        foreach (var (key, look) in _looks)
        {
            // A slot not shown is dressed again when it shows.
            if (slotOf(key.Kind, key.Id) is not { Shown: true } at)
            {
                _painted.Remove(key);
                continue;
            }

            if (key.Kind == GxHandleKind.RemotePlayer && _remadeUntil.TryGetValue(key.Id, out var until))
            {
                if (nowMs < until) continue;
                _remadeUntil.Remove(key.Id);
            }

            if (_painted.TryGetValue(key, out var done) && done == (at.Slot, look)) continue;
            var name = key.Kind == GxHandleKind.ServerPed ? "ped.setSlotLook" : "player.setSlotLook";
            if (!send(GxMessage.Call, NativeCalls.Encode(name, [(ulong)at.Slot, look.C0, look.C1, look.C2], false, 0, 0), 0)) return;
            _painted[key] = (at.Slot, look);
        }
    }
}
