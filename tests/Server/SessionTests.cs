using System.Numerics;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

/// <summary>One server in test mode, two shards, with a script client on its bridge. Each test plays in its
/// own part of the world, 1000 m from the others, so that their players never stream each other.</summary>
public sealed class SessionServer : IAsyncLifetime
{
    internal ServerProcess Server { get; private set; } = null!;
    internal BridgeClient Bridge { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await ServerProcess.Up("""{"maxPlayers":16}""", null, "--test-mode");
        Bridge = await BridgeClient.Connect(Server);
    }

    public Task DisposeAsync()
    {
        Bridge.Dispose();
        Server.Dispose();
        return Task.CompletedTask;
    }
}

public class SessionTests(SessionServer fixture) : IClassFixture<SessionServer>
{
    private readonly ServerProcess server = fixture.Server;
    private readonly BridgeClient bridge = fixture.Bridge;

    private static bool Of(JToken e, GamePlayer p) => (uint)e["playerId"]! == p.Id;

    [Fact]
    public async Task Two_players_join_see_each_other_move_and_are_streamed_out_when_one_moves_away_or_leaves()
    {
        var near = new Vector3(20, 0, 0);
        using var a = await GamePlayer.Join(server, Vector3.Zero);
        var b = await GamePlayer.Join(server, near);
        Assert.NotEqual(a.Id, b.Id);
        Assert.Equal(16, a.Link.VoiceToken?.Length);

        Assert.True(await GamePlayer.Until(() => a.StreamedIn.Contains(b.Id) && b.StreamedIn.Contains(a.Id), a, b));
        await bridge.Event("playerReady", e => Of(e, a));   // the server took PlayerReady
        b.At = near + new Vector3(0, 0, 5);
        Assert.True(await GamePlayer.Until(() => a.Seen.GetValueOrDefault(b.Id) == b.At, a, b));

        b.At = near + new Vector3(500, 0, 0);   // out of streaming range (200 m)
        Assert.True(await GamePlayer.Until(() => a.StreamedOut.Contains(b.Id), a, b));
        b.At = near;
        Assert.True(await GamePlayer.Until(() => a.StreamedIn.Count(id => id == b.Id) == 2, a, b));
        b.Dispose();
        Assert.True(await GamePlayer.Until(() => a.Left.Contains(b.Id), a));
    }
}
