using System.Numerics;

namespace MeldeDor.Server.Network;

// A damage event, re-shaped for the wire.
public readonly record struct GameDamage(
    uint ReporterId, bool VictimIsPlayer, uint VictimId,
    byte AttackerKind, uint AttackerId,
    byte Cause, uint Weapon, float Damage,
    uint Bone, byte BodyPart, Vector3 Point);

/// <summary>
/// Both cleaners never reject a report: bad values become 0 or Vector3.Zero, and the event still
/// goes through.
/// </summary>
public static class DamageRules
{
    // Causes 0 to 2 and 5 pass through; anything else becomes 0.
    public static byte CleanCause(byte cause) =>
        cause is <= 2 or 5
            ? cause : (byte)0;

    // A Vector3 off the wire can be NaN or infinite.
    public static Vector3 CleanPoint(Vector3 p) =>
        float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z) ? p : Vector3.Zero;
}
