using System.Diagnostics;
using System.Numerics;
using LiteNetLib.Utils;
using MeldeDor.Client.Net;
using MeldeDor.Shared.Packets;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

public class RecordingAndProfileTests
{
    [Fact]
    public async Task With_meldedor_record_the_server_writes_the_client_packets()
    {
        using var server = await ServerProcess.Up(new Dictionary<string, string> { ["MELDEDOR_RECORD"] = "record.jsonl" }, """{"gameShardCount":1}""", null);
        uint id;
        using (var player = await GamePlayer.Join(server, Vector3.Zero))
        {
            id = player.Id;
            player.Link.Send(new ChatPacket { Message = "on the record" });
            Assert.True(await server.Printed($"Player {id}: on the record"));
        }
        server.Stop();   // the record is complete once the server closed it

        var lines = File.ReadAllLines(Path.Combine(server.Dir, "record.jsonl")).Select(JObject.Parse).ToList();
        Assert.Equal(("meldedor-record", 4), ((string?)lines[0]["hdr"], (int)lines[0]["protocol"]!));
        Assert.Contains(lines, l => (int?)l["k"] == (int)ClientPacketType.PlayerReady && (uint?)l["p"] == id);
        var chat = Assert.Single(lines, l => (int?)l["k"] == (int)ClientPacketType.Chat);
        Assert.Equal(id, (uint)chat["p"]!);
        Assert.Equal("on the record", ChatPacket.Deserialize(new NetDataReader(Convert.FromBase64String((string)chat["b"]!))).Message);
    }

    [Fact]
    public async Task The_bad_network_profile_delays_what_the_server_sends_and_an_unknown_profile_stops_the_start()
    {
        using (var wrong = ServerProcess.Run(new Dictionary<string, string> { ["MELDEDOR_NET_PROFILE"] = "awful" }, "{}", null))
        {
            Assert.True(wrong.Process.WaitForExit(30000));
            Assert.Equal(1, wrong.Process.ExitCode);
            wrong.Process.WaitForExit();
            Assert.Contains("[Net] ERROR: MELDEDOR_NET_PROFILE=awful is not a network profile", wrong.Output);
        }

        using var server = await ServerProcess.Up(new Dictionary<string, string> { ["MELDEDOR_NET_PROFILE"] = "bad" }, """{"gameShardCount":1}""", null);
        Assert.Contains("network profile bad (one-way 250 ms", server.Output);
        using var response = await ServerProcess.Http.PostAsync(server.Entry + "/join", new StringContent(ServerLink.JoinBody("")));
        var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"]!;
        using var client = new ShardClient();
        var clock = Stopwatch.StartNew();
        Assert.NotNull(await client.Open(server.ShardPort, "MeldeDor", token));   // LiteNetLib's own handshake is not delayed
        Assert.Equal((byte)ServerPacketType.Welcome, (await client.Receive())?[0]);
        Assert.True(clock.ElapsedMilliseconds >= 150, $"the Welcome came after {clock.ElapsedMilliseconds} ms");   // 250 +-80 ms
    }
}
