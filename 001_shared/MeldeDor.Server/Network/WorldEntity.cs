/*
 * Represents one streamed world entity, with dimension, a visibility flag, per-player show and
 * hide sets, and an optional range. SeenBy applies these rules in order to decide whether a given
 * player should see it.
 */
using System.Collections.Generic;
using System.Numerics;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

public sealed class WorldEntity
{
    public EntityDataKind Kind { get; }
    public uint Id { get; }
    public Vector3 Position { get; set; }
    public int Dimension { get; set; }
    public bool Visible { get; set; } = true;
    public float Range { get; set; }      // <= 0 = use the streaming range.
    public HashSet<uint> ShownFor { get; } = new();
    public HashSet<uint> HiddenFor { get; } = new();

    public WorldEntity(EntityDataKind kind, uint id)
    {
        Kind = kind;
        Id = id;
    }

    public bool SeenBy(PlayerConnection player)
    {
        if (!GameServer.CanSeeDimension(player.Dimension, Dimension)) return false;
        // This is checked before ShownFor, so a player in both sets does not see the entity.
        if (HiddenFor.Contains(player.PlayerId)) return false;
        if (!Visible && !ShownFor.Contains(player.PlayerId)) return false;
        // Blips skip the distance test once the dimension and visibility checks pass.
        if (Kind == EntityDataKind.Blip) return true;
        // A positive Range is capped at the streaming range. Zero or a negative value falls back
        // to the streaming range.
        float range = Range > 0 ? System.Math.Min(Range, SpatialGrid.StreamingRange)
                                : SpatialGrid.StreamingRange;
        // Distance is measured on X and Z only, so height is ignored. It is compared squared, so
        // no square root is taken. Example: dx 3 and dz 4 give 25, which passes for a range of 5.
        float dx = player.Position.X - Position.X;
        float dz = player.Position.Z - Position.Z;
        return dx * dx + dz * dz <= range * range;
    }
}
