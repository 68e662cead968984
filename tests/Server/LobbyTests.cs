using System.Net;
using System.Security.Cryptography;
using System.Text;
using MeldeDor.Stubs.Lobby;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

public class LobbyTests
{
    [Fact]
    public async Task The_server_beats_to_the_lobby_answers_challenges_as_it_is_named_and_takes_a_lobby_login_once()
    {
        const string name = "meldedor.test:31130";
        using var lobby = new LobbyStandIn("server-secret", name);
        using var server = await ServerProcess.Up(
            $$"""{"gameShardCount":1,"maxPlayers":7,"lobbyToken":"server-secret","lobbyUrl":"{{lobby.Url}}","lobbyProxy":""}""",
            dir => lobby.WriteKeys(Path.Combine(dir, "lobby-keys.json")));   // beside the config

        // the heartbeat names the server; until then a challenge has no server id
        JObject? challenge = null;
        for (var deadline = DateTime.UtcNow.AddSeconds(20); challenge == null && DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            using var response = await ServerProcess.Http.GetAsync(server.Entry + "/join/challenge");
            if (response.StatusCode == HttpStatusCode.OK) challenge = JObject.Parse(await response.Content.ReadAsStringAsync());
        }
        Assert.NotNull(challenge);
        Assert.Equal(name, (string?)challenge["serverId"]);
        var beat = lobby.Beats[0];
        Assert.Equal((0, 7, "en"), (beat.GetProperty("players").GetInt32(), beat.GetProperty("maxPlayers").GetInt32(), beat.GetProperty("language").GetString()));

        using var player = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var nonce = (string)challenge["nonce"]!;
        var sig = player.SignData(Encoding.ASCII.GetBytes("meldedor-join-pop.v1." + name + "." + nonce), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var body = JsonConvert.SerializeObject(new
        {
            protocol = 4, hardwareId = "", lobbyToken = lobby.IssueLogin("42", "Tester", player),
            pop = new { nonce, sig = System.Buffers.Text.Base64Url.EncodeToString(sig) },
        });

        for (int i = 0; i < 2; i++)
        {
            using var join = await ServerProcess.Http.PostAsync(server.Entry + "/join", new StringContent(body));
            Assert.Equal(HttpStatusCode.OK, join.StatusCode);   // a refused login still joins, as a guest
        }
        Assert.True(await server.Printed("login accepted: lobby account 42"));
        Assert.True(await server.Printed("login refused (nonce): joins as a guest"));   // the nonce was used up
    }
}
