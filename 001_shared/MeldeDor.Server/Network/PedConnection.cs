/*
 * Holds the server-side state of one ped: fixed id and model, a transform with quaternion rotation
 * and velocity, health, flags, dimension and a variable map read by key, such as the animation set
 * that PedAnimationReplay turns into client events.
 */
using System.Numerics;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network;

/// <summary>Server-side representation of a Ped (NPC).</summary>
public class PedConnection
{
    public uint PedId { get; }
    public string Model { get; }
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; }
    public Vector3 Velocity { get; set; }
    public float Health { get; set; } = 100f;
    public int Dimension { get; set; } = 0;
    public bool Invincible { get; set; }
    public bool Frozen { get; set; }
    public DateTime CreatedAt { get; }
    public DateTime LastUpdate { get; set; }
    public Dictionary<string, object> Variables { get; } = new();

    public PedConnection(uint pedId, string model, Vector3 position, float heading)
    {
        PedId = pedId;
        Model = model;
        Position = position;
        // The heading arrives as yaw in degrees and is stored only as a quaternion; Heading
        // converts it back through RotationMath.
        Rotation = RotationMath.FromYawDegrees(heading);
        Velocity = Vector3.Zero;
        CreatedAt = DateTime.UtcNow;
        LastUpdate = DateTime.UtcNow;
    }

    /// <summary>
    /// Only this method refreshes LastUpdate; the individual property setters do not.
    /// </summary>
    public void UpdateTransform(Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        Position = position;
        Rotation = rotation;
        Velocity = velocity;
        LastUpdate = DateTime.UtcNow;
    }

    public void SetVariable(string key, object value) => Variables[key] = value;

    /// <summary>
    /// A missing key yields null.
    /// </summary>
    public object? GetVariable(string key) =>
        Variables.TryGetValue(key, out var value) ? value : null;

    /// <summary>Heading in degrees from quaternion (for backward compatibility).</summary>
    public float Heading => RotationMath.YawDegrees(Rotation);
}
