using System.Text.Json.Nodes;
using MeldeDor.Client.Net;
using MeldeDor.Tests.Client.Executor;
using MeldeDor.Tests.Server;
using ClientMain = MeldeDor.Client.Program;

namespace MeldeDor.Tests.Client.Standalone;

/// <summary>One game server for the client's jobs: one shard, no Node, no resources.</summary>
public sealed class ClientsServer : IAsyncLifetime
{
    internal ServerProcess Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await ServerProcess.Up("""{"gameShardCount":1}""");

    public Task DisposeAsync()
    {
        Server.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>The client program as a user runs it: the built exe against a started server and the stand-in executor.</summary>
public sealed class ClientProgramTests(ClientsServer fixture) : IClassFixture<ClientsServer>
{
    private readonly ServerProcess server = fixture.Server;

    private static StandIn Game()
    {
        var game = new StandIn();
        game.Start();
        return game;
    }

    [Fact]
    public void Joins_with_the_stages_attached_resources_joined_and_leaves_when_stdin_closes()
    {
        using var game = Game();
        using var client = ClientProcess.Start(server, game);

        Assert.Equal("leave", (string?)client.Event("hello")["caps"]![0]);
        var joined = client.Event("stage", "joined");
        Assert.NotNull(client.Event("stage", "attached"));
        Assert.NotNull(client.Event("stage", "resources"));
        Assert.EndsWith("\"stage\":\"joined\"}", client.Output.Split('\n').Last(l => l.StartsWith("MELDEDOR-EVENT {\"event\":\"stage\"")));

        client.CloseInput();
        Assert.Equal("quit", (string?)client.Event("left")["reason"]);
        Assert.Equal(ClientMain.ExitLeft, client.Exit());
        Assert.True(server.Printed($"Player {client.PlayerId} disconnected").Result);
    }

    [Fact]
    public void A_leave_on_stdin_leaves_with_its_steps_and_the_world_resets_counts()
    {
        using var game = Game();
        using var client = ClientProcess.Start(server, game, args: ["--bot", "square", "--bot-at", "1,2,3"]);
        client.Event("stage", "joined");
        Assert.True(StandIn.Until(() => ClientProcess.Slots(game).Any(s => s.Shown)), client.Output);   // the game holds one puppet: the bot

        client.Say("""{"cmd":"leave","reason":"switch"}""");
        var left = client.Event("left");

        Assert.Equal(("switch", true, "clean"), ((string?)left["reason"], (bool?)left["ok"], (string?)left["world"]));
        Assert.Equal("""["quit-server","stop-scripts","reset-world","reset-core"]""", left["steps"]!.ToJsonString());
        Assert.Equal("""{"puppets":1,"vehicles":0,"objects":0,"blips":0,"cams":0,"not_reset":2,"weapons_survive":true}""", left["reset"]!.ToJsonString());
        Assert.Equal(ClientMain.ExitLeft, client.Exit());
    }

    [Fact]
    public async Task A_kick_is_reported_and_not_retried()
    {
        using var client = ClientProcess.Start(server, null);
        client.Event("stage", "joined");

        using (var bridge = await BridgeClient.Connect(server))
        {
            await bridge.Call("player.kick", $$"""{"id":{{client.PlayerId}},"reason":"test over"}""");
            var kicked = client.Event("kicked");
            Assert.Equal(("kicked", "test over"), ((string?)kicked["code"], (string?)kicked["text"]));
        }
        Assert.True(client.Printed("kicked: not reconnecting"));
    }

    [Fact]
    public async Task A_lost_connection_joins_again_after_the_backoff()
    {
        using var client = ClientProcess.Start(server, null);
        client.Event("stage", "joined");
        var first = client.PlayerId;

        var lostAt = Environment.TickCount64;
        using (var bridge = await BridgeClient.Connect(server))
        {
            await bridge.Call("player.kickSilent", $$"""{"id":{{first}}}""");
            client.Event("stage", "joined", nth: 2);
        }
        Assert.InRange(Environment.TickCount64 - lostAt, Backoff.FirstMs, Backoff.FirstMs + 10000);
        Assert.True(server.Printed($"Player {first} disconnected").Result);
    }

    [Fact]
    public async Task Without_a_scripts_folder_the_servers_resources_are_downloaded_and_a_file_over_the_caps_is_refused()
    {
        const string page = "<p>from the server</p>";
        using var resourceServer = await ServerProcess.Up("""{"gameShardCount":1,"resources":{"maxFileBytes":134217728}}""", dir =>
        {
            Directory.CreateDirectory(Path.Combine(dir, "client_packages", "ui"));
            File.WriteAllText(Path.Combine(dir, "client_packages", "ui", "index.html"), page);
        });

        // the cache of a build before, where ui was a file
        var cache = Directory.CreateTempSubdirectory("meldedor-resources-").FullName;
        var files = Path.Combine(cache, $"127.0.0.1_{resourceServer.GamePort}", "files");
        Directory.CreateDirectory(files);
        File.WriteAllText(Path.Combine(files, "ui"), "a file of the build before");
        using (var client = ClientProcess.Start(resourceServer, null, args: ["--resources", cache]))
        {
            // the bar's last step: all of one file
            client.Event(e => (string?)e["stage"] == "resources" && (int?)e["done"] == 1 && (int?)e["total"] == 1);
            client.Event("stage", "joined");   // no scripts runtime here: it joins all the same
            Assert.Equal(page, File.ReadAllText(Path.Combine(files, "ui", "index.html")));
        }
        Directory.Delete(cache, true);

        using (var big = File.Create(Path.Combine(resourceServer.Dir, "client_packages", "big.bin"))) big.SetLength(ResourceSync.MaxFileBytes + 1);
        Assert.True(StandIn.Until(() => ServerProcess.Http.GetStringAsync(resourceServer.Entry + "/resources").Result.Contains("big.bin"), 20000));

        using var refused = ClientProcess.Start(resourceServer, null);
        Assert.True(refused.Printed($"resources: Refused: manifest refused: big.bin: size {ResourceSync.MaxFileBytes + 1} over the caps"), refused.Output);
        await Task.Delay(300);
        Assert.DoesNotContain("joining", refused.Output);   // refused resources hold the join
    }

    [Fact]
    public void Two_clients_see_each_other_and_the_first_ones_look_in_their_executors_slots()
    {
        using var gameA = Game();
        using var gameB = Game();
        gameA.Say("look 1,100000002,abc");   // A's player's look, as A's game answers player.getLook
        using var a = ClientProcess.Start(server, gameA);
        using var b = ClientProcess.Start(server, gameB);
        a.Event("stage", "joined");
        b.Event("stage", "joined");

        Assert.True(StandIn.Until(() => ClientProcess.Slots(gameA).Any(s => s.Id == b.PlayerId && s.Shown)
            && ClientProcess.Slots(gameB).Any(s => s.Id == a.PlayerId && s.Shown), 20000), a.Output + "\n" + b.Output);
        Assert.True(StandIn.Until(() => gameB.Output.Contains("player.setSlotLook: slot ") && gameB.Output.Contains("look 1,100000002,abc"), 20000), gameB.Output);
    }

    [Fact]
    public void A_bot_walks_its_shape()
    {
        using var game = Game();
        using var client = ClientProcess.Start(server, game, args: ["--bot", "line", "--bot-at", "10,20,3", "--bot-size", "4", "--bot-speed", "4"]);
        client.Event("stage", "joined");

        // The bot is another player on the server, so its own client shows it: walking the line from (10, 20) to (10, 24).
        var seen = new HashSet<float>();
        Assert.True(StandIn.Until(() =>
        {
            foreach (var (id, at, _) in ClientProcess.Slots(game).Where(s => s.Id != client.PlayerId))
            {
                Assert.Equal((10f, 3f), (MathF.Round(at.X, 2), MathF.Round(at.Z, 2)));
                Assert.InRange(at.Y, 19.99f, 24.01f);
                seen.Add(MathF.Round(at.Y));
            }
            return seen.Count >= 4;
        }, 20000), client.Output);
    }

    [Fact]
    public void The_game_lock_refuses_a_foreign_holder()
    {
        using var game = new StandIn();
        var pid = game.Start().Id;
        using var client = ClientProcess.Start(server, game, $$"""{"owner":"someone","note":"their run","game_pid":{{pid}}}""", args: ["--game-owner", "me"]);

        Assert.Equal(ClientMain.ExitRefused, client.Exit());
        Assert.Contains("refusing to attach: the game is held by 'someone' (note 'their run'), not by 'me'", client.Output);
        Assert.DoesNotContain("\"attached\"", client.Output);
    }

    [Fact]
    public void The_shown_journal_and_the_crash_journal_are_written()
    {
        using var game = new StandIn();
        var pid = game.Start().Id;
        var scripts = Directory.CreateTempSubdirectory("meldedor-scripts-").FullName;
        File.WriteAllText(Path.Combine(scripts, "crash.js"), "process.exit(3);\n");
        var journal = Path.Combine(scripts, "shown.jsonl");
        using var client = ClientProcess.Start(server, game, $$"""{"owner":"me","game_pid":{{pid}}}""", [("MELDEDOR_SHOWN_JOURNAL", journal)],
            "--game-owner", "me", "--scripts", scripts, "--runtime", Path.Combine(scripts, "crash.js"), "--bot", "circle", "--bot-at", "5,5,3");
        client.Event("stage", "joined");   // the lock names this owner and this game

        var crashes = Path.Combine(client.Dir, "logs", "crash.json");
        Assert.True(StandIn.Until(() => File.Exists(crashes)), client.Output);
        var crash = JsonNode.Parse(File.ReadAllText(crashes))!["crashes"]![0]!;
        Assert.Equal("runtime", (string?)crash["process"]);
        Assert.NotEqual(0u, (uint)crash["exitCode"]!);

        Assert.True(StandIn.Until(() => Read(journal).Contains("\"id\":")), Read(journal));   // a row for the bot
        Assert.StartsWith("{\"hdr\":\"shown\"", Read(journal));
        client.Dispose();
        Directory.Delete(scripts, true);
    }

    private static string Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }
}
