using System.Numerics;

namespace MeldeDor.Server.Utils;

/// <summary>
/// Vehicle heading math: converts between a game heading in degrees and a rotation quaternion,
/// using the direction of the rotated forward (+Z) axis.
/// </summary>
public static class RotationMath
{
    /// <summary>
    /// Quaternion that points a vehicle's nose along the given heading (game degrees). Inverse of
    /// <see cref="YawDegrees"/>. Pitch and roll are zero.
    /// </summary>
    public static Quaternion FromYawDegrees(float heading)
    {
        // Negated because the game heading runs opposite to the raw forward-axis angle. Heading 90
        // gives a yaw of -90°, which YawDegrees turns back into 90.
        float radians = -heading * (MathF.PI / 180f);
        return Quaternion.CreateFromYawPitchRoll(radians, 0f, 0f);
    }

    /// <summary>
    /// Game heading: the negated forward-axis angle, in the range (-180, 180]. A -180 result is
    /// promoted to 180 and a negative zero is returned as 0.
    /// </summary>
    public static float YawDegrees(Quaternion rotation)
    {
        float yaw = -WireYawDegrees(rotation);
        // Also true for -0f, which is replaced by a plain 0.
        if (yaw == 0f)
        {
            return 0f;
        }
        // A raw angle of 180 negates to -180, which becomes 180. A raw angle of -90 becomes 90.
        return yaw <= -180f ? yaw + 360f : yaw;
    }

    /// <summary>
    /// The raw angle of the rotated forward axis in the horizontal plane, Atan2(x, z) in degrees.
    /// </summary>
    public static float WireYawDegrees(Quaternion rotation)
    {
        Vector3 forward = Vector3.Transform(new Vector3(0f, 0f, 1f), rotation);
        // Straight up or down has no horizontal direction; report 0 rather than whatever
        // Atan2 makes of the rounding noise.
        if (MathF.Abs(forward.X) < 1e-6f && MathF.Abs(forward.Z) < 1e-6f)
        {
            return 0f;
        }
        return MathF.Atan2(forward.X, forward.Z) * (180f / MathF.PI);
    }
}
