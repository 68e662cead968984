using LiteNetLib;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

public class VoiceTests
{
    [Fact]
    public async Task The_welcome_voice_token_opens_the_voice_socket_on_the_port_after_the_entry_port()
    {
        using var server = await ServerProcess.Up("""{"gameShardCount":1}""", null, "--log-level", "Debug");
        using var response = await ServerProcess.Http.PostAsync(server.Entry + "/join", new StringContent("{\"protocol\":4,\"hardwareId\":\"\"}"));
        var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"]!;

        using var game = new ShardClient();
        Assert.NotNull(await game.Open(server.ShardPort, "MeldeDor", token));
        var welcome = await game.Receive();   // 100, u32 player id, 16-byte voice token
        Assert.Equal(21, welcome?.Length);

        using var voice = new ShardClient();
        var peer = await voice.Open(server.GamePort + 1);
        Assert.NotNull(peer);
        peer.Send([1, .. welcome![5..]], DeliveryMethod.ReliableOrdered);   // Hello
        Assert.True(await server.Printed($"associated with player {BitConverter.ToUInt32(welcome, 1)}"));
    }
}
