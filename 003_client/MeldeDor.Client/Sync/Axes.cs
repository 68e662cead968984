using System.Numerics;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Sync;

/// <summary>
/// Between the wire's frame and the game's. The wire is y-up (x, height, north), as the server keeps
/// positions; the game is z-up (x, north, height), as the executor takes them. The server's script
/// handlers swap y and z the same way (MPHandlers).
/// </summary>
/// <remarks>
/// The swap is a mirror: a rotation keeps its angle and its axis becomes the swapped axis negated,
/// and so does an angular velocity. A heading is the game's, in radians about z, 0 facing +y; the
/// server's heading in degrees is the same angle (MPHandlers.UnityRotationToGtaHeading).
/// </remarks>
internal static class Axes
{
    public static GxVec3 ToGame(Vector3 wire) => new(wire.X, wire.Z, wire.Y);

    public static Vector3 ToWire(GxVec3 game) => new(game.X, game.Z, game.Y);

    /// <summary>The game heading of a wire rotation: minus the angle of its forward (+z) axis about y.</summary>
    public static float Heading(Quaternion wire)
    {
        var forward = Vector3.Transform(Vector3.UnitZ, wire);
        return Wrap(-MathF.Atan2(forward.X, forward.Z));
    }

    /// <summary>The game rotation of a heading: a turn about z.</summary>
    public static GxQuat GameRotation(float heading) =>
        new() { Z = MathF.Sin(heading / 2), W = MathF.Cos(heading / 2) };

    public static GxQuat GameRotation(Quaternion wire) =>
        new() { X = -wire.X, Y = -wire.Z, Z = -wire.Y, W = wire.W };

    /// <summary>The wire rotation of a heading, as the server's RotationMath.FromYawDegrees makes it.</summary>
    public static Quaternion WireRotation(float heading) => Quaternion.CreateFromAxisAngle(Vector3.UnitY, -heading);

    public static Quaternion WireRotation(GxQuat game) => new(-game.X, -game.Z, -game.Y, game.W);

    public static GxVec3 GameAngular(Vector3 wire) => new(-wire.X, -wire.Z, -wire.Y);

    public static Vector3 WireAngular(GxVec3 game) => new(-game.X, -game.Z, -game.Y);

    /// <summary>An angle in radians brought into (-pi, pi].</summary>
    public static float Wrap(float radians)
    {
        var r = MathF.IEEERemainder(radians, 2 * MathF.PI);
        return r <= -MathF.PI ? r + 2 * MathF.PI : r;
    }
}
