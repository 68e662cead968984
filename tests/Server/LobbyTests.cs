using System.Net;
using System.Security.Cryptography;
using System.Text;
using MeldeDor.Client.Net;
using MeldeDor.Stubs.Lobby;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

public class LobbyTests
{
    /// <summary>The player's signer as the client asks it: {m} in, {sig} (base64url P1363) out, signed with the player's key.</summary>
    private sealed class Signer(ECDsa key) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var m = (string)JObject.Parse(await request.Content!.ReadAsStringAsync(ct))["m"]!;
            var sig = key.SignData(Encoding.ASCII.GetBytes(m), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new JObject { ["sig"] = System.Buffers.Text.Base64Url.EncodeToString(sig) }.ToString()) };
        }
    }

    [Fact]
    public async Task The_server_beats_to_the_lobby_and_a_clients_lobby_login_joins_under_its_account_once_then_as_a_guest()
    {
        const string name = "meldedor.test:31130";
        using var lobby = new LobbyStandIn("server-secret", name);
        using var server = await ServerProcess.Up(
            $$"""{"gameShardCount":1,"maxPlayers":7,"lobbyToken":"server-secret","lobbyUrl":"{{lobby.Url}}","lobbyProxy":""}""",
            dir => lobby.WriteKeys(Path.Combine(dir, "lobby-keys.json")));   // beside the config
        using var bridge = await BridgeClient.Connect(server);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var signer = new HttpClient(new Signer(key));
        var login = new LobbyLoginEnv(lobby.IssueLogin("42", "Tester", key), name, "http://127.0.0.1:9/sign", "sign-secret");

        // the client's proof: until the heartbeat named the server, the challenge has no server id and the client stays a guest
        LobbyProof? proof = null;
        for (var deadline = DateTime.UtcNow.AddSeconds(20); proof == null && DateTime.UtcNow < deadline; await Task.Delay(100))
            proof = await LobbyLogin.ProveAsync(ServerProcess.Http, server.Entry, login, _ => { }, signer);
        Assert.NotNull(proof);
        var beat = lobby.Beats[0];
        Assert.Equal((0, 7, "en"), (beat.GetProperty("players").GetInt32(), beat.GetProperty("maxPlayers").GetInt32(), beat.GetProperty("language").GetString()));

        var body = ServerLink.JoinBody("", proof);
        for (int i = 0; i < 2; i++)
        {
            using var join = await ServerProcess.Http.PostAsync(server.Entry + "/join", new StringContent(body));
            Assert.Equal(HttpStatusCode.OK, join.StatusCode);   // a refused login still joins, as a guest
            using var client = new ShardClient();
            Assert.NotNull(await client.Open(server.ShardPort, "MeldeDor", (string)JObject.Parse(await join.Content.ReadAsStringAsync())["token"]!));
            var joined = await bridge.Event("playerJoin", e => (uint)e["playerId"]! == i + 1);
            Assert.Equal(i == 0 ? ("Tester", "42") : ("", ""), ((string?)joined["login"], (string?)joined["lobbyId"]));
        }
        Assert.True(await server.Printed("login accepted: lobby account 42"));
        Assert.True(await server.Printed("login refused (nonce): joins as a guest"));   // the nonce was used up
    }
}
