using System.Diagnostics;
using System.Security.Cryptography;
using MeldeDor.Stubs.Lobby;
using MeldeDor.Tests.Client.Executor;
using MeldeDor.Tests.Server;

namespace MeldeDor.Tests.Client.Standalone;

public class LobbyLoginTests
{
    [Fact]
    public async Task With_the_lobby_variables_set_the_client_joins_under_its_lobby_account()
    {
        const string id = "meldedor.test:31130";
        using var lobby = new LobbyStandIn("server-secret", id);
        using var server = await ServerProcess.Up(
            $$"""{"gameShardCount":1,"lobbyToken":"server-secret","lobbyUrl":"{{lobby.Url}}","lobbyProxy":""}""",
            dir => lobby.WriteKeys(Path.Combine(dir, "lobby-keys.json")));
        using var bridge = await BridgeClient.Connect(server);
        // the challenge answers once the heartbeat has named the server
        Assert.True(StandIn.Until(() => ServerProcess.Http.GetAsync(server.Entry + "/join/challenge").Result.IsSuccessStatusCode, 20000));

        // the player's key, held by the stand-in signer the client asks for its proof
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyFile = Path.Combine(server.Dir, "player-key.pem");
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "MeldeDor.Stubs.Signer.dll"), "--key", keyFile, "--token", "sign-secret" })
            start.ArgumentList.Add(a);
        using var signer = Process.Start(start)!;
        try
        {
            var url = signer.StandardOutput.ReadLine()!.Split(' ').Last();
            using var game = new StandIn();
            game.Start();
            using var client = ClientProcess.Start(server, game, env: [("MELDEDOR_LOBBY_TOKEN", lobby.IssueLogin("42", "Tester", key)),
                ("MELDEDOR_SERVER_ID", id), ("MELDEDOR_SIGN_URL", url), ("MELDEDOR_SIGN_TOKEN", "sign-secret")]);

            var joined = await bridge.Event("playerJoin");
            Assert.Equal(("Tester", "42"), ((string?)joined["login"], (string?)joined["lobbyId"]));
            Assert.True(await server.Printed("login accepted: lobby account 42"));
        }
        finally
        {
            signer.Kill();
        }
    }
}
