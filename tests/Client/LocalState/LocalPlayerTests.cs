using System.Numerics;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Sync;

namespace MeldeDor.Tests.Client.LocalState;

public class LocalPlayerTests
{
    [Fact]
    public void StateGoesOutOnChangeAndHealthWaitsForTheGame()
    {
        var local = new LocalPlayer(1000);
        var world = new GxWorld { Frame = 1 };
        world.Player.Position = new GxVec3(1, 2, 3);
        world.Player.Health = 150;

        Assert.True(local.Next(in world, 2000, out var first));
        Assert.Equal(new Vector3(1, 3, 2), first.Position);
        Assert.Equal(1001u, first.SentAtMs);
        Assert.False(local.Next(in world, 2100, out _));

        // The server's health is on its way into the game: the game's is not reported meanwhile.
        local.HealthAck = 4;
        local.HoldHealth = true;
        Assert.True(local.Next(in world, 2200, out var held));
        Assert.False(held.HasHealth);
        Assert.False(local.Next(in world, 2300, out _));

        local.HoldHealth = false;
        Assert.True(local.Next(in world, 2400, out var acked));
        Assert.True(acked.HasHealth);
        Assert.Equal(4u, acked.HealthAck);
        Assert.Equal(150f, acked.Health);

        world.Player.Position.X = 5;
        Assert.False(local.Next(in world, 2420, out _));
        Assert.True(local.Next(in world, 2450, out var moved));
        Assert.Equal(5f, moved.Position.X);

        // Unchanged, it goes again once idle long enough, as a sequenced state may have been lost.
        Assert.False(local.Next(in world, 2450 + LocalPlayer.IdleMs - 1, out _));
        Assert.True(local.Next(in world, 2450 + LocalPlayer.IdleMs, out _));
    }
}
