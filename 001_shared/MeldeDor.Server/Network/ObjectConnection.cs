/*
 * Holds the server-side state of one spawned object: its fixed id and model, a mutable transform,
 * alpha, dimension and a free-form variable map keyed by string, plus UTC creation and last-update
 * times.
 */
using System.Numerics;

namespace MeldeDor.Server.Network;

public class ObjectConnection
{
    public uint ObjectId { get; }
    public string Model { get; }
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public float Alpha { get; set; } = 255f;
    public int Dimension { get; set; } = 0;
    public DateTime CreatedAt { get; }
    public DateTime LastUpdate { get; set; }
    public Dictionary<string, object> Variables { get; } = new();

    public ObjectConnection(uint objectId, string model, Vector3 position, Vector3 rotation)
    {
        ObjectId = objectId;
        Model = model;
        Position = position;
        Rotation = rotation;
        CreatedAt = DateTime.UtcNow;
        LastUpdate = DateTime.UtcNow;
    }

    public void SetVariable(string key, object value)
    {
        Variables[key] = value;
    }

    public object? GetVariable(string key)
    {
        return Variables.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Setting Position or Rotation through their properties leaves LastUpdate unchanged; only this
    /// method refreshes it, from the UTC clock, together with both transform parts.
    /// </summary>
    public void UpdateTransform(Vector3 position, Vector3 rotation)
    {
        Position = position;
        Rotation = rotation;
        LastUpdate = DateTime.UtcNow;
    }
}
