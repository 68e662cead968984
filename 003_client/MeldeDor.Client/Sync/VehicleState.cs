using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;

namespace MeldeDor.Client.Sync;

/// <summary>
/// Applies what the server decided about vehicles created networked: state
/// flags, explosions, repairs and the trailer each one tows.
/// </summary>
internal sealed class VehicleState(RemoteVehicles vehicles, GxSend send, Func<bool> live)
{
    /// <summary>Keys of the state the game's vehicle setter takes.</summary>
    public const uint Engine = 1;
    public const uint HighBeams = 3;
    public const uint Lock = 9;
    public const uint Frozen = 11;
    public const uint SirenNoDriver = 15;

    readonly RemoteVehicles _vehicles = vehicles;
    readonly GxSend _send = send;
    readonly Func<bool> _live = live;

    sealed class Counter
    {
        long _last;

        public bool Pending { get; set; }

        // The first value seen for a vehicle is only remembered: the count may
        // already be above zero, and treating that as news would replay an
        // explosion or repair that happened before this client knew the vehicle.
        public void Seen(long count, bool first)
        {
            if (count != _last && !first) Pending = true;
            _last = count;
        }
    }

    readonly record struct Link(uint Trailer, uint TrailerGeneration, uint Generation);

    sealed class Entry
    {
        public Dictionary<uint, ulong> Desired { get; } = [];
        public Dictionary<uint, ulong> Applied { get; } = [];
        public Counter Explode { get; } = new();
        public Counter Repair { get; } = new();
        public uint AppliedGeneration { get; set; }

        // The trailer the server asked for, even before its body exists here. The
        // engine only couples two loaded vehicles, so the attach waits until both
        // bodies are on this client and does nothing again once they are paired in
        // this copy of the body.
        public uint? Trailer { get; set; }
        public Link? Attached { get; set; }
    }

    readonly Dictionary<uint, Entry> _byId = [];

    /// <summary>
    /// What the server publishes under each key is not the value to send. The
    /// flags object carries engine, high beams and siren, lock is two when locked
    /// and one when not, and movable is turned around into frozen.
    /// </summary>
    public static IEnumerable<(uint Hash, ulong Value)> Map(string name, JsonNode? v)
    {
        switch (name)
        {
            case "meldedor:locked":
                yield return (VehicleState.Lock, v is not null && Bool(v) ? 2UL : 1UL);
                yield break;
            case "meldedor:movable":
                yield return (Frozen, v is null || Bool(v) ? 0UL : 1UL);
                yield break;
            case "meldedor:flags":
                JsonObject? o = v as JsonObject;
                yield return (Engine, Flag(o, "engine"));
                yield return (HighBeams, Flag(o, "highbeams"));
                yield return (SirenNoDriver, Flag(o, "siren"));
                yield break;
        }
    }

    public void OnData(uint vehicleId, JsonObject changes)
    {
        bool first = !_byId.TryGetValue(vehicleId, out var entry);
        entry ??= _byId[vehicleId] = new Entry();

        foreach (var (name, v) in changes)
        {
            foreach (var (hash, value) in Map(name, v))
                entry.Desired[hash] = value;

            switch (name)
            {
                case "meldedor:explode": entry.Explode.Seen(Count(v), first); break;
                case "meldedor:repair": entry.Repair.Seen(Count(v), first); break;
                case "meldedor:trailer":
                    entry.Trailer = v is JsonValue tv && tv.TryGetValue(out double td) && td is >= 0 and <= uint.MaxValue
                        ? (uint)td : null;
                    break;
            }
        }
    }

    public void Forget(uint vehicleId)
    {
        _byId.Remove(vehicleId);
    }

    /// <summary>The game process went away: everything is applied again to the next one.</summary>
    public void Reset()
    {
        foreach (Entry e in _byId.Values)
        {
            e.Applied.Clear();
            e.AppliedGeneration = 0;
            e.Attached = null;
        }
    }

    public void Clear() => _byId.Clear();

    public void Pump()
    {
        if (!_live()) return;

        foreach ((uint vehicleId, Entry e) in _byId)
        {
            if (!_vehicles.TryGetPlacement(vehicleId, out int index, out uint generation, out uint local)) continue;

            if (e.AppliedGeneration != generation)
            {
                e.Applied.Clear();
                e.AppliedGeneration = generation;
                e.Attached = null;
            }

            ulong handle = Gx.Handle((uint)GxHandleKind.VehicleSlot, (uint)index);

            foreach ((uint hash, ulong value) in e.Desired)
            {
                if (e.Applied.TryGetValue(hash, out ulong prev) && prev == value) continue;
                if (!Call("veh.setState", handle, hash, value)) return;
                e.Applied[hash] = value;
            }

            if (local == 0) continue;

            if (e.Explode.Pending && Call("veh.explode", handle)) e.Explode.Pending = false;
            if (e.Repair.Pending && Call("veh.repair", handle)) e.Repair.Pending = false;

            if (!Trailer(e, handle, generation)) return;
        }
    }

    bool Trailer(Entry e, ulong handle, uint generation)
    {
        if (e.Trailer is uint t)
        {
            if (!_vehicles.TryGetPlacement(t, out int index, out uint tGen, out uint tLocal)
                || tLocal == 0) return true;
            if (e.Attached is { } was && was.Trailer == t
                                      && was.TrailerGeneration == tGen && was.Generation == generation) return true;

            if (!Call("veh.attachTrailer", handle, Gx.Handle((uint)GxHandleKind.VehicleSlot, (uint)index))) return false;
            e.Attached = new Link(t, tGen, generation);
        }
        else if (e.Attached is not null)
        {
            if (!Call("veh.detachTrailer", handle)) return false;
            e.Attached = null;
        }

        return true;
    }

    bool Call(string name, params ulong[] cells)
    {
        return _send(GxMessage.Call, NativeCalls.Encode(name, cells, true, 0, 0), 0);
    }

    static bool Bool(JsonNode v)
    {
        return v is JsonValue jv && (jv.TryGetValue(out bool b) && b
                                     || jv.TryGetValue(out double d) && d != 0);
    }

    static ulong Flag(JsonObject? o, string name)
    {
        return o is not null && o.TryGetPropertyValue(name, out JsonNode? v) && Bool(v) ? 1UL : 0UL;
    }

    static long Count(JsonNode? v)
    {
        return v is JsonValue jv && jv.TryGetValue(out double d) ? (long)d : 0;
    }
}
