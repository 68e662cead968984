using MeldeDor.Client.Sync;

namespace MeldeDor.Tests.Client.LocalState;

public class PlaybackBufferTests
{
    static void Spread(PlaybackBuffer buffer)
    {
        // 100 deliveries from four players, 40 to 139 ms past the state before.
        for (var i = 0; i < 100; i++) buffer.Delivered((uint)(i % 4), 1000 + (ulong)i * 10, 40 + (ulong)i);
    }

    [Fact]
    public void AdaptiveBufferFollowsTheDeliverySpread()
    {
        var buffer = new PlaybackBuffer(null);
        Spread(buffer);

        // Deliveries stamped after the update's own clock reading count all the same.
        Assert.True(buffer.Update(1000));
        Assert.Equal(134u + PlaybackBuffer.MarginMs, buffer.TargetMs);
        Assert.Null(buffer.AppliedMs);   // given to the executor only once sent
        buffer.Sent(1000);
        Assert.Equal(buffer.TargetMs, buffer.AppliedMs);

        // Once the deliveries age out of the window there is nothing to move it.
        Assert.False(buffer.Update(2000 + PlaybackBuffer.WindowMs + 2000));
    }

    [Fact]
    public void FixedBufferDoesNotMove()
    {
        var buffer = new PlaybackBuffer(250);
        Spread(buffer);

        Assert.False(buffer.Adaptive);
        Assert.False(buffer.Update(5000));
        Assert.Equal(250u, buffer.TargetMs);
    }
}
