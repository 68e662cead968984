using System.Numerics;
using LiteNetLib;
using MeldeDor.Client.Net;
using MeldeDor.Shared.Packets;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

/// <summary>One server in test mode (debug log, for the voice lines), two shards, with a script client on its bridge. Each test plays in its
/// own part of the world, 1000 m from the others, so that their players never stream each other.</summary>
public sealed class SessionServer : IAsyncLifetime
{
    internal ServerProcess Server { get; private set; } = null!;
    internal BridgeClient Bridge { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await ServerProcess.Up("""{"maxPlayers":16}""", null, "--test-mode", "--log-level", "Debug");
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

    [Fact]
    public async Task Script_made_entities_stream_to_a_player_in_range_who_enters_exits_and_asks_for_and_releases_a_vehicle()
    {
        using var a = await GamePlayer.Join(server, new Vector3(1000, 0, 0));   // scripts write {x, y, z} with z up
        var vehicle = (uint)(await bridge.Call("vehicles.new", """{"model":"sultan","x":1005,"y":0,"z":0}"""))["id"]!;
        var ped = (uint)(await bridge.Call("peds.new", """{"model":"a_m_y_hipster_01","x":995,"y":0,"z":0}"""))["id"]!;
        var thing = (uint)(await bridge.Call("objects.new", """{"model":"prop_bench_01a","x":1000,"y":5,"z":0}"""))["id"]!;
        Assert.True(await GamePlayer.Until(() => a.Vehicles.ContainsKey(vehicle) && a.Peds.Contains(ped) && a.Objects.Contains(thing), a));

        a.Link.Send(new VehicleEnterPacket { VehicleId = vehicle, SeatIndex = 0, IsDriver = true });
        a.Link.Send(new VehicleExitPacket { VehicleId = vehicle });
        a.Link.Send(new VehicleOwnerReleasePacket { VehicleId = vehicle });
        a.Link.Send(new VehicleOwnerRequestPacket { VehicleId = vehicle });
        Assert.True(await GamePlayer.Until(() => a.Owners.Count == 3, a));
        Assert.Equal([(vehicle, a.Id), (vehicle, 0u), (vehicle, a.Id)], a.Owners);   // the driver owns it, released, asked for
        await bridge.Event("playerEnterVehicle", e => Of(e, a) && (uint)e["vehicleId"]! == vehicle);
        await bridge.Event("playerExitVehicle", e => Of(e, a) && (uint)e["vehicleId"]! == vehicle);
    }

    [Fact]
    public async Task A_world_entity_streams_to_a_player_only_once_moved_into_their_range()
    {
        using var a = await GamePlayer.Join(server, new Vector3(5000, 0, 0));
        await bridge.Event("playerReady", e => Of(e, a));
        await bridge.Call("worldEntity.create", """{"kind":"marker","id":5000,"state":{"position":{"x":5500,"y":0,"z":0}}}""");
        foreach (var x in new[] { 5600, 5010 })   // out of range, then in
            await bridge.Call("worldEntity.set", $$$"""{"kind":"marker","id":5000,"key":"position","value":{"x":{{{x}}},"y":0,"z":0}}""");
        Assert.True(await GamePlayer.Until(() => a.World.Count > 0 && a.World[^1].X == 5010, a));
        Assert.Equal([new Vector3(5010, 0, 0)], a.World);
    }

    [Fact]
    public async Task Chat_reaches_the_other_player_and_scripts_commands_reach_scripts_and_cheat_and_test_commands_act()
    {
        using var a = await GamePlayer.Join(server, new Vector3(2000, 0, 0));
        using var b = await GamePlayer.Join(server, new Vector3(2010, 0, 0));
        a.Link.Send(new ChatPacket { Message = "hello there" });
        Assert.True(await GamePlayer.Until(() => b.Chat.Contains((a.Id, "hello there")), a, b));
        await bridge.Event("playerChat", e => Of(e, a) && (string?)e["message"] == "hello there");
        await bridge.Call("players.call", """{"event":"notice","args":[["hi",1]]}""");   // the scripts' wrapped args, as player.call takes them
        Assert.True(await GamePlayer.Until(() => b.Event("notice") != null, a, b));
        Assert.Equal("""["hi",1]""", b.Event("notice"));
        a.Link.Send(new CommandPacket { Command = "veh sultan" });
        await bridge.Event("playerCommand", e => Of(e, a) && (string?)e["command"] == "veh" && (string?)e["args"] == "sultan");

        a.Link.Send(new CommandPacket { Command = "cheat:spawnVehicle adder" });
        Assert.True(await GamePlayer.Until(() => a.Event("cheat:vehicleSpawned") != null, a, b));
        var spawned = (uint)JObject.Parse(a.Event("cheat:vehicleSpawned")!)["vehicleId"]!;
        Assert.True(await GamePlayer.Until(() => a.Vehicles.GetValueOrDefault(spawned) == "adder" && b.Vehicles.ContainsKey(spawned), a, b));
        a.Link.Send(new CommandPacket { Command = "cheat:destroyVehicle " + spawned });
        Assert.True(await GamePlayer.Until(() => a.VehiclesDestroyed.Contains(spawned) && b.VehiclesDestroyed.Contains(spawned), a, b));

        a.Link.Send(new CommandPacket { Command = "cheat:spawnVehicle bison" });
        a.Link.Send(new CommandPacket { Command = "cheat:destroyMyVehicle" });
        Assert.True(await GamePlayer.Until(() => a.Events.Count(e => e.Name == "cheat:vehiclesDestroyed") == 2, a, b));
        Assert.Equal(1, (int)JObject.Parse(a.Event("cheat:vehiclesDestroyed")!)["count"]!);

        a.Link.Send(new CommandPacket { Command = "test:ping" });
        a.Link.Send(new CommandPacket { Command = "test:spawnVehicle comet2 2000 0 -5" });
        Assert.True(await GamePlayer.Until(() => a.Event("test:pong") != null && a.Vehicles.ContainsValue("comet2"), a, b));
    }

    [Fact]
    public async Task A_hit_report_is_checked_deduplicated_and_reaches_scripts()
    {
        using var a = await GamePlayer.Join(server, new Vector3(3000, 0, 0));
        using var b = await GamePlayer.Join(server, new Vector3(3010, 0, 0));
        Assert.True(await GamePlayer.Until(() => a.StreamedIn.Contains(b.Id), a, b));

        a.Link.Send(new HitReportPacket { TargetId = b.Id, BodyPart = 2, Damage = 500, Weapon = 11 });
        a.Link.Send(new HitReportPacket { TargetId = b.Id, BodyPart = 2, Damage = 25, Weapon = 11 });
        var hit = await bridge.Event("playerWeaponHit", e => (uint)e["attackerId"]! == a.Id);
        Assert.Equal((b.Id, 25f, 11u), ((uint)hit["targetId"]!, (float)hit["damage"]!, (uint)hit["weapon"]!));
        Assert.True(await server.Printed($"Player {a.Id} sent invalid damage 500"));

        // b struck a (as a saw it), reported twice, then another weapon
        var report = new HitReportPacket { Observed = 1, TargetKind = 0, AttackerKind = 1, AttackerId = b.Id, Damage = 10, Weapon = 12 };
        a.Link.Send(report);
        a.Link.Send(report);
        a.Link.Send(report with { Weapon = 13 });
        await bridge.Event("gameDamage", e => (uint)e["reporterId"]! == a.Id && (uint)e["weapon"]! == 13);
        var damage = Assert.Single(bridge.Heard("gameDamage"), e => (uint)e["reporterId"]! == a.Id && (uint)e["weapon"]! == 12);
        Assert.Equal(("player", a.Id, "player", b.Id), ((string?)damage["victimKind"], (uint)damage["victimId"]!, (string?)damage["attackerKind"], (uint)damage["attackerId"]!));
    }

    [Fact]
    public async Task A_voice_frame_reaches_a_nearby_associated_player_and_a_sender_without_association_is_not_heard()
    {
        using var a = await GamePlayer.Join(server, new Vector3(4000, 0, 0));
        using var b = await GamePlayer.Join(server, new Vector3(4010, 0, 0));
        Assert.True(await GamePlayer.Until(() => a.StreamedIn.Contains(b.Id), a, b));
        using ShardClient aVoice = new(), bVoice = new(), other = new();
        var speaker = (await aVoice.Open(server.GamePort + 1))!;
        (await bVoice.Open(server.GamePort + 1))!.Send(b.Link.BuildVoiceHello(), DeliveryMethod.ReliableOrdered);
        speaker.Send(a.Link.BuildVoiceHello(), DeliveryMethod.ReliableOrdered);
        Assert.True(await server.Printed($"associated with player {b.Id}") && await server.Printed($"associated with player {a.Id}"));

        var stranger = (await other.Open(server.GamePort + 1))!;
        stranger.Send(a.Link.BuildVoiceHello(), DeliveryMethod.ReliableOrdered);   // a's token again: used up
        Assert.True(await server.Printed($"Voice Hello refused V"));
        stranger.Send([2, 1, 0, 2, 0, 9, 9], DeliveryMethod.Unreliable);
        speaker.Send([2, 7, 0, 3, 0, 1, 2, 3], DeliveryMethod.Unreliable);   // Frame: u16 seq, u16 length, bytes

        // the batch: type 3, one frame: u32 speaker, u16 seq, u16 length, bytes
        Assert.Equal([3, 1, .. BitConverter.GetBytes(a.Id), 7, 0, 3, 0, 1, 2, 3], await bVoice.Receive());
    }

    [Fact]
    public async Task A_shard_refuses_a_token_issued_for_the_other_shard_or_sent_without_the_magic()
    {
        using var response = await ServerProcess.Http.PostAsync(server.Entry + "/join", new StringContent(ServerLink.JoinBody("")));
        var join = JObject.Parse(await response.Content.ReadAsStringAsync());
        int port = (int)join["port"]!, other = port == server.ShardPort ? port + 1 : server.ShardPort;
        var token = (string)join["token"]!;

        using ShardClient foreign = new(), magicless = new(), right = new();
        Assert.Null(await foreign.Open(other, "MeldeDor", token));
        Assert.Null(await magicless.Open(port, "MeldeDorX", token));
        Assert.NotNull(await right.Open(port, "MeldeDor", token));   // neither refusal used the token up
    }
}
