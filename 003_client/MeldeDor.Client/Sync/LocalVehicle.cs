using MeldeDor.Client.Executor;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>
/// The vehicles this client simulates for the server. The game's local vehicle (<see cref="GxWorld.Vehicle"/>)
/// goes out as <see cref="VehicleStatePacket"/>s while the server has this player own it. An ownerless
/// vehicle the player touches is asked for; an owned one the player is not in is given back once it
/// has settled. The slots' feedback tells touched and settled.
/// </summary>
internal sealed class LocalVehicle(ulong startMs, RemoteVehicles vehicles, IVehicleSlots slots)
{
    public const ulong EveryMs = 50;
    public const ulong IdleMs = 1000;

    private VehicleStatePacket? _last; // without its sim time
    private ulong _lastAt;
    private readonly Dictionary<uint, uint> _touched = new();
    private readonly HashSet<uint> _released = new();

    public Action<VehicleStatePacket>? SendState { get; init; }
    public Func<bool>? ReportsTrailerSiren { get; init; }
    public Action<uint>? SendRequest { get; init; }
    public Action<uint>? SendRelease { get; init; }

    /// <summary>The server's id of the game's local vehicle, 0 when it is none of the server's.</summary>
    public uint Current { get; private set; }

    public void Step(in GxWorld world, ulong nowMs)
    {
        var me = vehicles.LocalPlayerId;
        var v = world.Vehicle;
        Current = 0;
        uint trailer = 0, owner = 0;
        foreach (var (id, carOwner, local, slot) in vehicles.Cars)
        {
            if (local != 0 && local == v.VehicleLocal) (Current, owner) = (id, carOwner);
            if (local != 0 && local == v.TrailerLocal) trailer = id;
            var f = slots.VehicleFeedback(slot);
            var touched = _touched.GetValueOrDefault(id);
            _touched[id] = f.Touched;
            if (carOwner == 0 && f.Touched != 0 && f.Touched != touched) SendRequest?.Invoke(id);

            // Released once per stay out of it: owned again or sat in again, it may be released again.
            if (carOwner == 0 || carOwner != me || local == world.Player.VehicleLocal) _released.Remove(id);
            else if (f.Settled != 0 && _released.Add(id)) SendRelease?.Invoke(id);
        }

        if (Current == 0 || owner == 0 || owner != me || _last is not null && nowMs - _lastAt < EveryMs) return;
        var reports = ReportsTrailerSiren?.Invoke() == true;
        var next = new VehicleStatePacket
        {
            VehicleId = Current,
            Position = Axes.ToWire(v.Position),
            Rotation = Axes.WireRotation(v.Rotation),
            Velocity = Axes.ToWire(v.Velocity),
            AngularVelocity = Axes.WireAngular(v.AngularVelocity),
            Flags = (VehicleFlags)v.Flags,
            Health = v.Health,
            EngineHealth = v.EngineHealth,
            ReportsTrailerSiren = reports,
            TrailerId = !reports || v.TrailerLocal == 0 ? VehicleStatePacket.TrailerNone
                : trailer != 0 ? trailer : VehicleStatePacket.TrailerNotServerVehicle,
        };
        if (_last is { } last && last.Equals(next) && nowMs - _lastAt < IdleMs) return;
        _last = next;
        _lastAt = nowMs;
        next.SimTime = (nowMs - startMs + 1) / 1000f;
        SendState?.Invoke(next);
    }
}
