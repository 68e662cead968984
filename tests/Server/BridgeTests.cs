using System.Numerics;
using MeldeDor.Shared.Packets;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

/// <summary>The scripts' side of NodeBridge: a WebSocket client speaking the binary TLVs to the started server.</summary>
public class BridgeTests
{
    private static readonly string Scripts = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../001_shared/node"));

    [Fact]
    public async Task A_script_calls_handlers_with_replies_and_hears_the_servers_events()
    {
        using var server = await ServerProcess.Up("""{"gameShardCount":1}""");
        using var bridge = await BridgeClient.Connect(server);

        var created = await bridge.Request("vehicles.new", """{"model":"adder","x":10,"y":20,"z":3,"heading":90}""");
        Assert.Equal(0, created.Status);
        var id = (uint)JObject.Parse(created.Text)["id"]!;
        Assert.Equal(id, (uint)(await bridge.Event("vehicleCreated"))["id"]!);

        var position = await bridge.Request("vehicle.getPosition", $$"""{"id":{{id}}}""");
        Assert.Equal(0, position.Status);
        Assert.True(JToken.DeepEquals(JObject.Parse("""{"x":10.0,"y":20.0,"z":3.0}"""), JObject.Parse(position.Text)), position.Text);

        var bad = await bridge.Request("vehicles.new", "[]");
        Assert.Equal(1, bad.Status);
        Assert.NotEmpty(bad.Text);
        Assert.Equal((1, "Unknown method: vehicles.fly"), await bridge.Request("vehicles.fly", "{}"));
    }

    [Fact]
    public async Task A_script_given_with_script_runs_in_node_and_its_handler_call_takes_effect()
    {
        using var server = await ServerProcess.Up(new JObject { ["gameShardCount"] = 1, ["node"] = new JObject { ["scriptsPath"] = Scripts } }.ToString(),
            dir => File.WriteAllText(Path.Combine(dir, "spawn.js"), """
                const v = await mp.request('vehicles.new', { model: 'bison', x: 1, y: 2, z: 3 });
                console.log('spawned vehicle ' + v.id);
                """),
            "--script", "spawn.js");

        Assert.True(await server.Printed("spawned vehicle 1", 20000), server.Output);
        var status = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Control + "/status"));
        Assert.Equal(1, (int)status["vehicles"]!);
    }

    [Fact]
    public async Task A_script_reply_past_64_KiB_resolves_whole_and_the_server_runs_on()
    {
        using var server = await ServerProcess.Up(new JObject { ["gameShardCount"] = 1, ["node"] = new JObject { ["scriptsPath"] = Scripts } }.ToString(),
            dir => File.WriteAllText(Path.Combine(dir, "many.js"), """
                await Promise.all(Array.from({ length: 800 }, (_, i) => mp.request('vehicles.new', { model: 'adder', x: i, y: 0, z: 0 })));
                const all = await mp.request('vehicles.toArray', {});
                console.log(`listed ${all.length} vehicles in ${JSON.stringify(all).length} bytes`);
                """),
            "--script", "many.js");

        Assert.True(await server.Printed("listed 800 vehicles in ", 20000), server.Output);
        Assert.True(int.Parse(server.Output.Split("listed 800 vehicles in ")[1].Split(' ')[0]) > 65536, server.Output);
        var status = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Control + "/status"));
        Assert.Equal(800, (int)status["vehicles"]!);
    }

    [Fact]
    public async Task The_example_script_answers_a_players_veh_command_with_a_vehicle_beside_them()
    {
        using var server = await ServerProcess.Up(new JObject { ["gameShardCount"] = 1, ["node"] = new JObject { ["scriptsPath"] = Scripts } }.ToString());
        Assert.True(await server.Printed("[script] example script loaded", 20000), server.Output);
        using var player = await GamePlayer.Join(server, new Vector3(10, 0, 20));

        player.Link.Send(new CommandPacket { Command = "veh bison" });
        Assert.True(await GamePlayer.Until(() => player.Vehicles.ContainsValue("bison"), player), server.Output);
        var status = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Control + "/status"));
        Assert.Equal(1, (int)status["vehicles"]!);
    }
}
