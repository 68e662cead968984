/*
 * Holds the server-side state of one vehicle: motion and health fields that a client packet
 * overwrites in one call, a seat map that raises OccupantsChanged on every actual change, and a
 * loose Variables dictionary. Rotation is kept as a quaternion, and Heading is derived from it on
 * each read. Nothing here takes a lock.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

public class VehicleConnection
{
    public uint VehicleId { get; }
    public string Model { get; }
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; }
    public Vector3 Velocity { get; set; }
    public Vector3 AngularVelocity { get; set; }
    public float SimTime { get; set; }
    public uint OwnerId { get; set; }
    public event Action<VehicleConnection>? OccupantsChanged;
    public string Look { get; set; }

    public int Dimension { get; set; }
    /// <summary>
    /// Maps seat index to player id. A seat with no entry, or with id 0, counts as free in
    /// IsSeatOccupied.
    /// </summary>
    public Dictionary<int, uint> SeatOccupants { get; } = new();
    public string NumberPlate { get; set; } = string.Empty;
    public Dictionary<int, int> Mods { get; } = new();
    public float Health { get; set; } = 1000f;
    public float EngineHealth { get; set; } = 1000f;
    public VehicleFlags Flags { get; set; }

    public bool ReportsTrailerSiren { get; set; }
    public uint TrailerId { get; set; }

    public Dictionary<string, object?> Variables { get; } = new();

    public DateTime CreatedAt { get; }
    public DateTime LastUpdate { get; set; }

    public VehicleConnection(uint vehicleId, string model, Vector3 position, float heading)
    {
        VehicleId = vehicleId;
        Model = model;
        Position = position;
        // Spawn heading only (see RotationMath).
        Rotation = RotationMath.FromYawDegrees(heading);
        Velocity = Vector3.Zero;
        AngularVelocity = Vector3.Zero;
        Flags = VehicleFlags.None;
        CreatedAt = DateTime.UtcNow;
        LastUpdate = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces all motion and health state at once and stamps LastUpdate. No event is raised here,
    /// unlike the seat methods.
    /// </summary>
    public void UpdateFromPacket(Vector3 position, Quaternion rotation, Vector3 velocity,
        Vector3 angularVelocity, float simTime, VehicleFlags flags, float health, float engineHealth)
    {
        Position = position;
        Rotation = rotation;
        Velocity = velocity;
        AngularVelocity = angularVelocity;
        SimTime = simTime;
        Flags = flags;
        Health = health;
        EngineHealth = engineHealth;
        LastUpdate = DateTime.UtcNow;
    }

    /// <summary>
    /// Mirrors `isSeatOccupied(seatIndex, exceptPlayerId = 0)`.
    /// Returns true if the seat is held by someone *other than* `exceptPlayerId`.
    /// </summary>
    public bool IsSeatOccupied(int seatIndex, uint exceptPlayerId = 0)
    {
        // Example: seat 0 held by player 5 gives true for IsSeatOccupied(0) and false for
        // IsSeatOccupied(0, 5). The default exceptPlayerId of 0 excludes nobody, because an
        // occupant of 0 already reads as free.
        return SeatOccupants.TryGetValue(seatIndex, out var occupant)
               && occupant != 0 && occupant != exceptPlayerId;
    }

    public void SetOccupant(int seatIndex, uint playerId)
    {
        // Overwrites any current holder of the seat and raises the event even when the same player
        // is set again.
        SeatOccupants[seatIndex] = playerId;
        OccupantsChanged?.Invoke(this);
    }

    public bool ClearSeat(int seatIndex)
    {
        // The event fires only when an entry was actually removed, so clearing an empty seat stays
        // silent.
        if (!SeatOccupants.Remove(seatIndex)) return false;
        OccupantsChanged?.Invoke(this);
        return true;
    }

    /// <summary>
    /// Finds and releases the seat held by `playerId`. Without it, a player
    /// that drops while seated in a vehicle leaves a ghost occupant that
    /// blocks the seat.
    /// </summary>
    public bool RemoveOccupant(uint playerId)
    {
        // The seat is found first and removed after the loop, because removing during enumeration
        // of the Dictionary would throw. Only the first seat found for the player is released.
        int seat = -1;
        foreach (var kvp in SeatOccupants)
            if (kvp.Value == playerId) { seat = kvp.Key; break; }
        if (seat < 0) return false;
        SeatOccupants.Remove(seat);
        OccupantsChanged?.Invoke(this);
        return true;
    }

    public void SetVariable(string key, object? value) => Variables[key] = value;
    /// <summary>
    /// A missing key and a stored null both come back as null.
    /// </summary>
    public object? GetVariable(string key) => Variables.TryGetValue(key, out var v) ? v : null;

    /// <summary>Yaw in degrees, derived from stored Rotation.</summary>
    public float Heading => RotationMath.YawDegrees(Rotation);
}
