using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// Owns the looks of every vehicle our scripts spawn.
///
/// The executor paints via `veh.setSlotLook`. The paint is sent once per
/// slot whenever what was painted there differs from the known look.
///
/// A vehicle is held until its first paint is answered or `HoldMs` passes.
internal sealed class VehicleLooks
{
    /// The tag in the top three bits of every CallId; the low 29 bits count.
    public const uint CallBit = 0xA0000000;
    public const ulong HoldMs = 500;

    static readonly Block None;

    /// One vehicle's 8 cells, stored by value. Shorter input is padded with
    /// zeros.
    public readonly struct Block : IEquatable<Block>
    {
        public Block(ulong[] cells) => _cells = cells.Length == 8
            ? (ulong[])cells.Clone()
            : cells.Concat(new ulong[8]).Take(8).ToArray();

        private readonly ulong[]? _cells;
        public ulong[] Cells => _cells ?? new ulong[8];

        public ulong Version => Cells[2];
        public ulong Model => Cells[3];

        public bool Valid => VehicleLook.IsValid(Cells);

        public static bool operator ==(Block a, Block b) => a.Equals(b);
        public static bool operator !=(Block a, Block b) => !a.Equals(b);
        public bool Equals(Block other) => Cells.AsSpan().SequenceEqual(other.Cells);
        public override bool Equals(object? obj) => obj is Block other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Cells[0], Cells[1], Cells[3]);
    }

    readonly record struct Call(uint VehicleId, int Slot, Block Look, bool First, ulong At, bool Read);

    readonly RemoteVehicles _vehicles;
    readonly Func<bool> _live;
    readonly GxSend _send;
    readonly Dictionary<uint, Block> _looks = new();
    readonly Dictionary<int, Block> _painted = new();
    readonly Dictionary<uint, Call> _calls = new();
    readonly HashSet<uint> _reported = new();
    readonly Dictionary<uint, (uint Local, ulong DueMs)> _pendingShown = new();
    public Action<uint, Block>? Report { get; set; }
    uint _next = 1;
    const ulong ShownGraceMs = 1500;

    public VehicleLooks(RemoteVehicles vehicles, GxSend send, Func<bool> live)
    {
        _vehicles = vehicles;
        _send = send;
        _live = live;
        vehicles.BeforeFirstWrite = Hold;
    }

    /// Takes an array of 4 or 8 cells; anything else is no look.
    public static VehicleLooks.Block? Parse(JsonNode? value)
    {
        if (value is not JsonArray { Count: 4 or 8 } array) return null;
        var cells = array.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null).ToArray();
        return VehicleLook.TryParse(cells, out var decoded) ? new VehicleLooks.Block(decoded) : null;
    }

    public void OnData(uint vehicleId, JsonNode? value)
    {
        if (Parse(value) is { } look) _looks[vehicleId] = look;
        else _looks.Remove(vehicleId);
    }

    /// Forgets what was painted and every call in flight, so the next
    /// vehicle in a slot is painted again.
    public void Reset()
    {
        _painted.Clear();
        _calls.Clear();
        _reported.Clear();
        _pendingShown.Clear();
    }

    public void Clear() { _looks.Clear(); Reset(); }

    /// A vehicle shown with no known look gets its look read back from the
    /// game after a grace period.
    public void OnShown(uint vehicleId, uint local)
    {
        if (_looks.ContainsKey(vehicleId) || !_live() || _reported.Contains(vehicleId)) return;
        _pendingShown[vehicleId] = (local, ExecutorLink.NowMs() + ShownGraceMs);
    }

    void AskShownPaints(ulong now)
    {
        foreach (var (vehicleId, (local, due)) in _pendingShown.Where(kv => now >= kv.Value.DueMs).ToList())
        {
            if (_looks.ContainsKey(vehicleId) || !_live() || !_reported.Add(vehicleId)) { _pendingShown.Remove(vehicleId); continue; }
            var id = NextId();
            var args = new[] { Gx.Handle((uint)GxHandleKind.LocalVehicle, local), 0UL };
            if (!_send(GxMessage.CallForResult, NativeCalls.Encode("veh.getLook", args, true, 8, 0u), id)) { _reported.Remove(vehicleId); return; }
            _calls[id] = new Call(vehicleId, Slot: -1, None, First: false, At: now, Read: true);
            _pendingShown.Remove(vehicleId);
        }
    }

    /// Settles any first paint that has waited past HoldMs and drops any other
    /// call unanswered past NativeCalls.TimeoutMs, then dispatches a paint for
    /// every slot whose painted look differs.
    public void Pump(ulong now)
    {
        AskShownPaints(now);
        foreach (var (callId, call) in _calls.Where(kv => now - kv.Value.At > (kv.Value.First ? HoldMs : NativeCalls.TimeoutMs)).ToList())
        {
            _calls.Remove(callId);
            if (call.First) _vehicles.Release(call.VehicleId);
        }

        if (!_live()) return;

        foreach (var (vehicleId, look) in _looks)
        {
            if (!_vehicles.TryGetSlot(vehicleId, out var slot)) continue;
            if (_vehicles.IsHeld(vehicleId)) continue;
            if (_painted.TryGetValue(slot, out var applied) && applied == look) continue;

            if (_calls.Values.Any(c => c.VehicleId == vehicleId)) continue;
            if (!Paint(vehicleId, slot, look, first: false, now)) return;
        }
    }

    /// Settles a paint or read call. False if CallId is not ours.
    public unsafe bool OnResult(uint callId, ReadOnlySpan<byte> payload)
    {
        if ((callId & 0xE0000000u) != CallBit || !_calls.Remove(callId, out var call)) return false;
        var status = -1;
        fixed (byte* buffer = &payload.GetPinnableReference())
        {
            if (payload.Length >= sizeof(GxResult))
            {
                var result = *(GxResult*)buffer;
                status = result.Status;
                var cells = (ulong*)(buffer + sizeof(GxResult));
                var count = (int)Math.Min(result.CellCount, (uint)((payload.Length - sizeof(GxResult)) / 8));
                var look = new ulong[8];
                for (var i = 0; i < Math.Min(count, 8); i++) look[i] = cells[i];

                if (call.Read && status == 0 && count >= 4)
                {
                    var block = new VehicleLooks.Block(look);
                    if (block.Valid && !_looks.ContainsKey(call.VehicleId))
                    {
                        if (_vehicles.TryGetSlot(call.VehicleId, out var slot)) _painted[slot] = block;
                        Report?.Invoke(call.VehicleId, block);
                    }
                }
            }
        }

        if (call.Read) return true;

        _painted[call.Slot] = call.Look;
        if (call.First) _vehicles.Release(call.VehicleId);
        else if (status == 0) _vehicles.Remake(call.VehicleId);
        return true;
    }

    bool Hold(uint vehicleId, int slot, ulong model)
    {
        if (!_live()) return true;
        var look = _looks.TryGetValue(vehicleId, out var l) && l.Model == model ? l : None;
        return !Paint(vehicleId, slot, look, first: true, ExecutorLink.NowMs());
    }

    bool Paint(uint vehicleId, int slot, Block look, bool first, ulong now)
    {
        var id = NextId();
        var cells = look.Version == 2UL
            ? new[] { (ulong)slot }.Concat(look.Cells).ToArray()
            : new[] { (ulong)slot }.Concat(look.Cells.Take(4)).ToArray();
        if (!_send(GxMessage.CallForResult, NativeCalls.Encode("veh.setSlotLook", cells, false, 1, 0u), id)) return false;
        _calls[id] = new Call(vehicleId, slot, look, first, now, Read: false);
        return true;
    }

    /// CallBit plus a counter in the low 29 bits that wraps back to 1.
    uint NextId()
    {
        var id = CallBit + _next++;
        if (_next >= 0x20000000) _next = 1;
        return id;
    }
}
