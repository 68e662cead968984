/*
 * Holds the server-side state for one connected player. That state covers its peer and identity,
 * the latest movement and input snapshot with a previous copy of it, health and armour, the
 * vehicle seat, appearance, streamed-entity sets and an outgoing event queue. UpdateFromPacket
 * replaces the snapshot and stamps LastUpdate. Setting OccupiedVehicleId also ends any enter or
 * exit in progress. Ping and packet loss are read live from the LiteNetLib peer instead of being
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

public class PlayerConnection
{
    public uint PlayerId { get; }
    public int ShardIndex { get; set; } = -1;
    public NetPeer Peer { get; }

    public byte[]? VoiceToken { get; set; }

    // Position/Rotation/Input* are bumped by every PlayerStatePacket — high frequency.

    public Vector3 Position { get; set; }

    public Quaternion Rotation { get; set; }

    public float Health { get; set; } = 100;
    public float MaxHealth { get; set; } = 100;

    // Once true, the client's MaxHealth report is ignored.
    public bool MaxHealthKnown { get; set; }

    public float Armour { get; set; }

    // Monotonic per-player seq for authoritative Health sets.
    public uint HealthSetSeq { get; set; }

    // Health-write ownership versions.
    public int HealthWriteVersion { get; set; }
    public int ArmourWriteVersion { get; set; }
    public float MaxArmour { get; set; } = 100;
    public int Dimension { get; set; }
    public bool IsReady { get; set; }
    /// <summary>
    /// Starts at -1, which is set apart from any non-negative millisecond timestamp.
    /// </summary>
    public long ReadyHeldSinceMs { get; set; } = -1;
    public bool HasReportedState { get; set; }

    /// <summary>
    /// IsJumping compares StateId against this value, so jumping is known only from the state id
    /// sent by the client, with no separate flag.
    /// </summary>
    private const byte JumpStateId = 2;

    public bool IsDead { get; set; }
    public string? KickReason { get; set; }
    public string ExitType { get; set; } = "disconnect";
    public float InputMagnitude { get; set; }
    public float InputVertical { get; set; }
    public float InputHorizontal { get; set; }
    public PlayerFlags Flags { get; set; }
    public byte StateId { get; set; }
    public byte HandEquipment { get; set; }
    public ushort CustomAnimationId { get; set; }
    public uint SentAtMs { get; set; }

    public ushort Shots { get; set; }
    public uint Aim { get; set; }
    public uint WeaponHash { get; set; }
    public uint LastHitWeapon { get; set; }
    public uint LastHitBone { get; set; }
    public byte LastHitBodyPart { get; set; }
    public Vector3 LastHitPoint { get; set; }

    private uint occupiedVehicleId;

    /// <summary>
    /// The setter clears both maneuver flags on every assignment, even when the id is unchanged.
    /// For example, if EnteringVehicle is true and the id is set to the vehicle, EnteringVehicle
    /// becomes false. Flags set just before an id change are therefore lost, so set them after it.
    /// </summary>
    public uint OccupiedVehicleId
    {
        get => occupiedVehicleId;
        set
        {
            occupiedVehicleId = value;
            // Any seat transition (enter-complete or exit-complete) closes the
            // current maneuver.
            EnteringVehicle = false;
            ExitStarted = false;
        }
    }

    public byte SeatIndex { get; set; }

    // Bracket state for in-progress enter/exit maneuvers.
    public bool EnteringVehicle { get; set; }
    public bool ExitStarted { get; set; }

    // Outgoing event queue.
    public Queue<(string name, byte[] blob)> PendingEvents { get; set; }
    /// <summary>
    /// Read-only, so every caller that locks around PendingEvents and PendingEventsBytes locks on
    /// the same instance.
    /// </summary>
    public object PendingEventsLock { get; } = new();
    public long PendingEventsBytes { get; set; }

    public string Name { get; set; }
    public string HardwareId { get; set; }
    public string Login { get; set; }
    public string LobbyId { get; set; }

    /// <summary>
    /// Read from the peer on each access, so two reads in a row can differ.
    /// </summary>
    public int PingMs => Peer.Ping;

    public int PacketLossPercent => (int)Peer.Statistics.PacketLossPercent;

    /// <summary>
    /// A bit test: it is true whenever the IsAiming bit is set, whatever other flags are present.
    /// </summary>
    public bool IsAiming => (Flags & PlayerFlags.IsAiming) != 0;
    public bool IsReloading => (Flags & PlayerFlags.IsReloading) != 0;
    public bool IsJumping => StateId == JumpStateId;

    public Dictionary<string, object?> Variables { get; } = new();

    public object? Customization { get; set; }

    public DateTime ConnectedAt { get; }
    public DateTime LastUpdate { get; set; }
    public string Look { get; set; }

    // The player's previous state.
    public Vector3 PreviousPosition { get; set; }
    public PlayerFlags PreviousFlags { get; set; }
    public byte PreviousStateId { get; set; }
    public byte PreviousHandEquipment { get; set; }
    public uint PreviousWeaponHash { get; set; }
    public ushort PreviousCustomAnimationId { get; set; }
    public float PreviousInputMagnitude { get; set; }
    public float PreviousInputVertical { get; set; }
    public float PreviousInputHorizontal { get; set; }

    public string Model { get; set; } = string.Empty;
    public Dictionary<int, (int drawable, int texture, int palette)> Clothes { get; } = new();
    public Dictionary<int, (int drawable, int texture)> Props { get; } = new();
    public List<(uint collection, uint nameHash)> Decorations { get; } = new();
    public Dictionary<int, float> FaceFeatures { get; } = new();
    public Dictionary<int, (int index, float opacity, int colorType, int color)> HeadOverlays { get; } = new();
    public List<(uint Weapon, int Ammo)> Weapons { get; } = new();
    /// <summary>
    /// Hash sets, so adding an id that is already streamed changes nothing.
    /// </summary>
    public HashSet<uint> StreamedPlayers { get; } = new();
    public HashSet<uint> StreamedVehicles { get; } = new();
    public HashSet<uint> StreamedObjects { get; } = new();
    public string Language { get; set; } = "en";

    // `long.MinValue` = "never sent".
    public long LookAtMs { get; set; } = long.MinValue;
    public long VehicleLookAtMs { get; set; } = long.MinValue;

    public HashSet<uint> StreamedPeds { get; } = new();
    public HashSet<(MeldeDor.Shared.Packets.EntityDataKind kind, uint id)> StreamedWorld { get; } = new();

    // Per-recipient most-recent-send timestamps.
    public Dictionary<uint, DateTime> LastPlayerStateSent { get; } = new();
    public Dictionary<uint, DateTime> LastVehicleStateSent { get; } = new();

    /// <summary>
    /// Rotation starts at Quaternion.Identity because a default Quaternion is all zeros, which is
    /// not a valid rotation. ConnectedAt and LastUpdate come from two separate reads of the clock,
    /// so they may differ very slightly.
    /// </summary>
    public PlayerConnection(uint playerId, NetPeer peer)
    {
        PlayerId = playerId;
        Peer = peer;
        ConnectedAt = DateTime.UtcNow;
        LastUpdate = DateTime.UtcNow;
        Position = Vector3.Zero;
        Rotation = Quaternion.Identity;
    }

    /// <summary>
    /// Overwrites every snapshot field, including the optional ones. A caller that leaves out
    /// stateId resets StateId to 0 and so clears IsJumping. The Previous* fields, health and
    /// weapons are not touched. Copy old values into Previous* before calling this, because these
    /// assignments replace them.
    /// </summary>
    public void UpdateFromPacket(Vector3 position, Quaternion rotation, float inputMagnitude,
        float inputVertical, float inputHorizontal, PlayerFlags flags, byte stateId = 0,
        byte handEquipment = 0, ushort customAnimationId = 0, uint sentAtMs = 0)
    {
        Position = position;
        Rotation = rotation;
        InputMagnitude = inputMagnitude;
        InputVertical = inputVertical;
        InputHorizontal = inputHorizontal;
        Flags = flags;
        StateId = stateId;
        HandEquipment = handEquipment;
        CustomAnimationId = customAnimationId;
        SentAtMs = sentAtMs;
        LastUpdate = DateTime.UtcNow;
    }

    /// <summary>
    /// Adds the key or replaces its value, and a stored null keeps the key present. GetVariable
    /// returns null for both a missing key and a stored null, so callers cannot tell the two apart.
    /// </summary>
    public void SetVariable(string key, object? value) => Variables[key] = value;
    public object? GetVariable(string key) => Variables.TryGetValue(key, out var val) ? val : null;
}
