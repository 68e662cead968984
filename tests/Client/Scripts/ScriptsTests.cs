using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MeldeDor.Client.Net;
using MeldeDor.Client.Scripts;
using MeldeDor.Tests.Client.Executor;
using MeldeDor.Tests.Client.Standalone;
using MeldeDor.Tests.Server;

namespace MeldeDor.Tests.Client.Scripts;

/// <summary>What client scripts do through the built client, the stand-in executor and a started server without Node.</summary>
public sealed class ScriptsTests(ClientsServer fixture) : IClassFixture<ClientsServer>
{
    private readonly ServerProcess server = fixture.Server;

    [Fact]
    public void An_open_chat_line_freezes_the_games_input_and_a_closed_one_frees_it()
    {
        using var scripts = new ScriptFolder("""
            mp.on('player', () => {
              mp.send({ t: 'chatInput', open: true });
              setTimeout(() => mp.send({ t: 'chatInput', open: false }), 300);
            });
            """);
        using var game = new StandIn();
        game.Start();
        using var client = ClientProcess.Start(server, game, args: scripts.Args);

        Assert.True(StandIn.Until(() => game.Output.Contains("input free"), 20000), client.Output + game.Output);
        Assert.InRange(game.Output.IndexOf("input frozen"), 0, game.Output.IndexOf("input free"));
    }

    [Fact]
    public async Task A_native_call_is_answered_by_the_executor_and_one_it_does_not_answer_times_out()
    {
        using var scripts = new ScriptFolder("""
            const create = (id) => mp.send({ t: 'native', id, name: 'object.create', cells: ['7', '0', '0', '0', '9'], results: 1 });
            mp.on('nativeResult', (m) => console.log('result ' + JSON.stringify(m)));
            mp.on('player', () => create(1));
            mp.on('event', () => create(2));
            """);
        using var game = new StandIn();
        var pid = game.Start().Id;
        using var client = ClientProcess.Start(server, game, args: scripts.Args);
        Assert.True(client.Printed("""result {"t":"nativeResult","id":1,"status":0,"cells":["0"]}"""), client.Output);

        Signal("STOP", pid);   // the game hangs: the next call is not answered
        try
        {
            var asked = Environment.TickCount64;
            using (var bridge = await BridgeClient.Connect(server))
            {
                await bridge.Call("player.call", $$"""{"id":{{client.PlayerId}},"event":"again","args":[]}""");
                Assert.True(client.Printed($$"""result {"t":"nativeResult","id":2,"status":{{NativeCalls.NoAnswer}},"cells":[]}"""), client.Output);
            }
            Assert.True(Environment.TickCount64 - asked >= NativeCalls.TimeoutMs);
        }
        finally
        {
            Signal("CONT", pid);
        }
    }

    [Fact]
    public void A_crashed_runtime_is_journaled_and_started_again_after_the_backoff_with_its_storage_the_write_over_the_cap_refused()
    {
        using var scripts = new ScriptFolder("""
            console.log(`start ${Date.now()} storage ${JSON.stringify(mp.storage)}`);
            if (!mp.storage.runs) {
              mp.send({ t: 'storage', data: { runs: 1 } });
              mp.send({ t: 'storage', data: { runs: 2, big: 'x'.repeat(1 << 20) } });
              setTimeout(() => { throw new Error('boom'); }, 100);
            }
            """);
        using var client = ClientProcess.Start(server, null, args: scripts.Args);

        Assert.True(client.Printed("""storage {"runs":1}"""), client.Output);
        var starts = Regex.Matches(client.Output, @"start (\d+) storage").Select(m => long.Parse(m.Groups[1].Value)).ToArray();
        Assert.InRange(starts[1] - starts[0], Backoff.FirstMs, Backoff.FirstMs + 5000);
        Assert.Contains($"storage refused: more than {ScriptStorage.MaxBytes} bytes", client.Output);
        Assert.Contains("script error: stderr: Error: boom", client.Output);   // the runtime's stderr reaches the log

        var crash = JsonNode.Parse(File.ReadAllText(Path.Combine(client.Dir, "logs", "crash.json")))!["crashes"]![0]!;
        Assert.Equal(("runtime", 1), ((string?)crash["process"], (int)crash["exitCode"]!));
    }

    [Fact]
    public void A_storage_that_cannot_be_read_again_is_kept_aside_over_the_last_copy_and_written()
    {
        using var scripts = new ScriptFolder("");
        var storage = new ScriptStorage(scripts.Dir, "127.0.0.1", 1);
        File.WriteAllText(storage.FilePath + ".unread", "{ from an earlier load");
        File.WriteAllText(storage.FilePath, "{ cut short");

        Assert.Empty(storage.Load());
        Assert.True(storage.Save("""{"runs":1}"""));
        Assert.Equal(("{ cut short", """{"runs":1}"""), (File.ReadAllText(storage.FilePath + ".unread"), File.ReadAllText(storage.FilePath)));
    }

    [Fact]
    public void A_scripts_page_is_made_navigated_and_called_in_the_browser_host_and_its_trigger_comes_back()
    {
        using var scripts = new ScriptFolder("""
            mp.on('browser', (m) => console.log(JSON.stringify(m)));
            mp.send({ t: 'browser', op: 'create', id: 1, url: 'package://ui/index.html' });
            mp.send({ t: 'browser', op: 'navigate', id: 1, url: 'http://127.0.0.1/menu.html' });
            mp.send({ t: 'browser', op: 'call', id: 1, name: 'menu:open', args: '["main"]' });
            """);
        using var client = ClientProcess.Start(server, null, args: scripts.Args);

        Assert.True(client.Printed("""script info: {"t":"browser","ev":"trigger","id":1,"name":"menu:open","args":"[\"main\"]"}"""), client.Output);
        Assert.Equal(2, client.Output.Split('\n').Count(l => l.EndsWith("""script info: {"t":"browser","ev":"domReady","id":1}""")));
    }

    private static void Signal(string signal, int pid) => Process.Start("kill", ["-" + signal, pid.ToString()])!.WaitForExit();
}

/// <summary>A game server running the example server script (001_shared/node) with Node, and the shipped client script in its resources.</summary>
public sealed class ExampleServer : IAsyncLifetime
{
    internal ServerProcess Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var config = new JsonObject { ["gameShardCount"] = 1, ["node"] = new JsonObject { ["scriptsPath"] = Path.Combine(ScriptFolder.Repo, "001_shared", "node") } };
        Server = await ServerProcess.Up(config.ToJsonString(), dir =>
        {
            File.WriteAllText(Path.Combine(dir, "example.js"), "require('./index');");
            Directory.CreateDirectory(Path.Combine(dir, "client_packages"));
            File.Copy(Path.Combine(ScriptFolder.Repo, "001_shared", "server", "client_packages", "index.js"), Path.Combine(dir, "client_packages", "index.js"));
        }, "--script", "example.js");
        Assert.True(await Server.Printed("[script] example script loaded", 20000), Server.Output);
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Client scripts and the server's scripts, each through its own side: the client exe and the server's Node.</summary>
public sealed class ServerScriptsTests(ExampleServer fixture) : IClassFixture<ExampleServer>
{
    private readonly ServerProcess server = fixture.Server;

    [Fact]
    public async Task The_example_client_script_from_the_resources_asks_for_a_car_with_a_command_and_hears_the_reply()
    {
        using var game = new StandIn();
        game.Start();
        using var client = ClientProcess.Start(server, game, args: ScriptFolder.Runtime());

        Assert.True(client.Printed("script info: chat: Your adder is here"), client.Output);
        Assert.Contains($"script info: joined as player {client.PlayerId}", client.Output);
        Assert.True(await server.Printed($"(adder) for {client.PlayerId}"), server.Output);
    }

    [Fact]
    public async Task A_remote_and_a_chat_line_reach_the_server_script_and_its_client_event_and_the_chat_line_come_back()
    {
        using var scripts = new ScriptFolder("""
            mp.on('me', () => {
              mp.send({ t: 'remote', name: 'ping', args: '["hi",1]' });
              mp.send({ t: 'chatSend', text: 'hello there' });
            });
            mp.on('event', (m) => console.log(JSON.stringify(m)));
            mp.on('chat', (m) => console.log(`chat: ${m.text}`));
            """);
        using var client = ClientProcess.Start(server, null, args: scripts.Args);

        Assert.True(client.Printed("""script info: {"t":"event","name":"pong","json":"[\"hi\",1]"}"""), client.Output);
        Assert.True(await server.Printed($"""[script] {client.PlayerId} sent ping ["hi",1]"""), server.Output);
        Assert.True(await server.Printed($"[script] {client.PlayerId} says: hello there"), server.Output);
        Assert.True(client.Printed($"script info: chat: player {client.PlayerId}: hello there"), client.Output);   // passed on to every player
    }
}
