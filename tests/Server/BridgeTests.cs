using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

/// <summary>The scripts' side of NodeBridge: a WebSocket client speaking the binary TLVs to the started server.</summary>
public class BridgeTests
{
    private readonly List<byte[]> heard = new();

    /// <summary>The first frame of the type that matches, heard now or before (events and replies interleave).</summary>
    private async Task<JToken> Next(ClientWebSocket ws, byte type, Func<BinaryReader, JToken?> match)
    {
        var buffer = new byte[65536];
        using var cts = new CancellationTokenSource(10000);
        for (int i = 0; ; i++)
        {
            if (i == heard.Count) heard.Add(buffer[..(await ws.ReceiveAsync(buffer, cts.Token)).Count]);
            var reader = new BinaryReader(new MemoryStream(heard[i]));
            if (reader.ReadByte() == type && match(reader) is { } found) return found;
        }
    }

    private Task<JToken> Event(ClientWebSocket ws, string name) => Next(ws, 0x81, r =>
    {
        var n = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
        var json = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        return n == name ? JToken.Parse(json) : null;
    });

    private async Task<(int Status, string Text)> Request(ClientWebSocket ws, uint id, string method, string args)
    {
        var m = Encoding.UTF8.GetBytes(method);
        var a = Encoding.UTF8.GetBytes(args);
        var tlv = new byte[1 + 4 + 1 + m.Length + 2 + a.Length];
        tlv[0] = 0x04;
        BinaryPrimitives.WriteUInt32LittleEndian(tlv.AsSpan(1), id);
        tlv[5] = (byte)m.Length;
        m.CopyTo(tlv, 6);
        BinaryPrimitives.WriteUInt16LittleEndian(tlv.AsSpan(6 + m.Length), (ushort)a.Length);
        a.CopyTo(tlv, 8 + m.Length);
        await ws.SendAsync(tlv, WebSocketMessageType.Binary, true, default);
        var reply = await Next(ws, 0x84, r => r.ReadUInt32() == id
            ? new JArray(r.ReadByte(), Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()))) : null);
        return ((int)reply[0]!, (string)reply[1]!);
    }

    [Fact]
    public async Task A_script_calls_handlers_with_replies_and_hears_the_servers_events()
    {
        using var server = await ServerProcess.Up("""{"gameShardCount":1}""");
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.BridgePort}"), default);

        var created = await Request(ws, 1, "vehicles.new", """{"model":"adder","x":10,"y":20,"z":3,"heading":90}""");
        Assert.Equal(0, created.Status);
        var id = (uint)JObject.Parse(created.Text)["id"]!;
        Assert.Equal(id, (uint)(await Event(ws, "vehicleCreated"))["id"]!);

        var position = await Request(ws, 2, "vehicle.getPosition", $$"""{"id":{{id}}}""");
        Assert.Equal(0, position.Status);
        Assert.True(JToken.DeepEquals(JObject.Parse("""{"x":10.0,"y":20.0,"z":3.0}"""), JObject.Parse(position.Text)), position.Text);

        var bad = await Request(ws, 3, "vehicles.new", "[]");
        Assert.Equal(1, bad.Status);
        Assert.NotEmpty(bad.Text);
        Assert.Equal((1, "Unknown method: vehicles.fly"), await Request(ws, 4, "vehicles.fly", "{}"));
    }

    [Fact]
    public async Task A_script_given_with_script_runs_in_node_and_its_handler_call_takes_effect()
    {
        var scripts = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../001_shared/node"));
        using var server = await ServerProcess.Up(new JObject { ["gameShardCount"] = 1, ["node"] = new JObject { ["scriptsPath"] = scripts } }.ToString(),
            dir => File.WriteAllText(Path.Combine(dir, "spawn.js"), """
                const v = await mp.request('vehicles.new', { model: 'bison', x: 1, y: 2, z: 3 });
                console.log('spawned vehicle ' + v.id);
                """),
            "--script", "spawn.js");

        Assert.True(await server.Printed("spawned vehicle 1", 20000), server.Output);
        var status = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Control + "/status"));
        Assert.Equal(1, (int)status["vehicles"]!);
    }
}
