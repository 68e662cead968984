using System.Numerics;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Sync;
using MeldeDor.Server.Utils;

namespace MeldeDor.Tests.Client.LocalState;

public class AxesTests
{
    [Theory]
    [InlineData(0f)]
    [InlineData(1.2f)]
    [InlineData(-2.9f)]
    public void HeadingAndRotationGoRoundTheWireAsTheServerReadsThem(float heading)
    {
        var at = new GxVec3(1, 2, 3);
        var wire = Axes.ToWire(at);
        Assert.Equal(new Vector3(1, 3, 2), wire);
        Assert.Equal(at, Axes.ToGame(wire));

        var rotation = Axes.WireRotation(heading);
        Assert.Equal(heading, Axes.Heading(rotation), 4);
        Assert.Equal(heading * 180f / MathF.PI, RotationMath.YawDegrees(rotation), 2);
        Assert.Equal(Axes.GameRotation(heading), Axes.GameRotation(rotation));

        // Any rotation: turning in the wire's frame and then crossing over is crossing over and then turning.
        var turn = Quaternion.CreateFromYawPitchRoll(heading, 0.4f, -0.7f);
        var game = Axes.GameRotation(turn);
        var moved = Axes.ToGame(Vector3.Transform(wire, turn));
        var expected = Vector3.Transform(new Vector3(at.X, at.Y, at.Z), new Quaternion(game.X, game.Y, game.Z, game.W));
        Assert.Equal(expected.X, moved.X, 4);
        Assert.Equal(expected.Y, moved.Y, 4);
        Assert.Equal(expected.Z, moved.Z, 4);
        Assert.Equal(turn, Axes.WireRotation(game));
    }
}
