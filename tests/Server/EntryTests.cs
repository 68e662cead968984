using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

/// <summary>One server for the entry port's jobs: one shard, room for one player, one client file.</summary>
public sealed class EntryServer : IAsyncLifetime
{
    public const string FileText = "hello from the resource folder\n";

    internal ServerProcess Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Server = await ServerProcess.Up("""
            {"name":"entry test","maxPlayers":1,"gameShardCount":1,
             "resources":{"sourceDir":"client_packages","buildDir":"build/client_packages"}}
            """,
            dir =>
            {
                Directory.CreateDirectory(Path.Combine(dir, "client_packages", "ui"));
                File.WriteAllText(Path.Combine(dir, "client_packages", "ui", "hello.txt"), FileText);
            });
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        return Task.CompletedTask;
    }
}

public class EntryTests(EntryServer fixture) : IClassFixture<EntryServer>
{
    private readonly ServerProcess server = fixture.Server;

    private async Task<(HttpStatusCode Status, JObject Body)> Join(string body)
    {
        using var response = await ServerProcess.Http.PostAsync(server.Entry + "/join", new StringContent(body, Encoding.UTF8, "application/json"));
        return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task Info_answers_the_server_info_json()
    {
        var info = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Entry + "/info"));

        Assert.Equal("entry test", (string?)info["name"]);
        Assert.Equal(1, (int)info["maxPlayers"]!);
        Assert.Equal(4, (int)info["protocol"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await ServerProcess.Http.GetAsync(server.Entry + "/nothing")).StatusCode);
    }

    [Fact]
    public async Task Join_gives_a_one_use_token_for_the_shard_and_refuses_bad_old_and_surplus_joins()
    {
        var bad = await Join("{\"protocol\":");
        Assert.Equal((HttpStatusCode.BadRequest, "bad_request"), (bad.Status, (string?)bad.Body["reason"]));
        var old = await Join("{\"protocol\":3,\"hardwareId\":\"\"}");
        Assert.Equal((HttpStatusCode.UpgradeRequired, "version"), (old.Status, (string?)old.Body["reason"]));

        var ok = await Join("{\"protocol\":4,\"hardwareId\":\"\"}");
        Assert.Equal(HttpStatusCode.OK, ok.Status);
        Assert.Equal(server.ShardPort, (int)ok.Body["port"]!);
        var token = (string)ok.Body["token"]!;
        Assert.InRange(token.Length, 1, 64);

        // the pending token holds the one place
        var full = await Join("{\"protocol\":4,\"hardwareId\":\"\"}");
        Assert.Equal((HttpStatusCode.Forbidden, "full"), (full.Status, (string?)full.Body["reason"]));

        using var first = new ShardClient();
        Assert.NotNull(await first.Open(server.ShardPort, "MeldeDor", token));
        Assert.Equal((byte)100, (await first.Receive())?[0]);   // Welcome
        using var second = new ShardClient();
        Assert.Null(await second.Open(server.ShardPort, "MeldeDor", token));   // used up
    }

    [Theory]
    [InlineData(0)]   // the query as documented: the prefix and the nonce
    [InlineData(3)]
    public async Task The_udp_info_query_gets_its_23_byte_reply(int padding)
    {
        var nonce = RandomNumberGenerator.GetBytes(8);
        byte[] query = [.. "MELDEDOR?"u8, .. nonce, .. new byte[padding]];

        using var client = new ShardClient();
        var reply = await client.Ask(server.ShardPort, query);

        Assert.NotNull(reply);
        Assert.Equal(23, reply.Length);
        Assert.Equal([.. "MELDEDOR!"u8, .. nonce], reply[..17]);
        Assert.Equal(1, BitConverter.ToUInt16(reply, 19));   // max players
        Assert.Equal(4, BitConverter.ToUInt16(reply, 21));   // protocol
    }

    [Fact]
    public async Task Resources_built_from_the_source_folder_are_served()
    {
        var manifest = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Entry + "/resources"));
        var file = Assert.Single((JArray)manifest["files"]!);
        Assert.Equal("ui/hello.txt", (string?)file["path"]);
        var sha = (string)file["sha256"]!;
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(EntryServer.FileText))), sha);

        Assert.Equal(EntryServer.FileText, await ServerProcess.Http.GetStringAsync(server.Entry + "/resources/" + sha));
        var unknown = await ServerProcess.Http.GetAsync(server.Entry + "/resources/" + new string('0', 64));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Two_files_with_the_same_contents_are_both_listed_and_served()
    {
        using var twins = await ServerProcess.Up("""{"gameShardCount":1,"resources":{"sourceDir":"client_packages","buildDir":"build/client_packages"}}""",
            dir =>
            {
                foreach (var name in new[] { "a.txt", "b.txt" })
                    File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "client_packages")).FullName, name), EntryServer.FileText);
            });

        var files = (JArray)JObject.Parse(await ServerProcess.Http.GetStringAsync(twins.Entry + "/resources"))["files"]!;
        Assert.Equal(["a.txt", "b.txt"], files.Select(f => (string?)f["path"]));
        Assert.Equal(EntryServer.FileText, await ServerProcess.Http.GetStringAsync(twins.Entry + "/resources/" + files[1]["sha256"]));
    }

    [Fact]
    public async Task A_file_asked_for_while_a_rebuild_replaces_it_comes_as_listed_or_not_at_all()
    {
        using var store = await ServerProcess.Up("""{"gameShardCount":1,"resources":{"sourceDir":"client_packages","buildDir":"build/client_packages"}}""",
            dir =>
            {
                var many = Directory.CreateDirectory(Path.Combine(dir, "client_packages", "many")).FullName;
                File.WriteAllText(Path.Combine(many, "../a.txt"), "old");
                for (int i = 0; i < 1000; i++) File.WriteAllText(Path.Combine(many, i + ".txt"), i.ToString());   // built after a.txt: a rebuild takes a while
            });
        var url = store.Entry + "/resources/" + Convert.ToHexStringLower(SHA256.HashData("old"u8));
        File.WriteAllText(Path.Combine(store.Dir, "client_packages", "a.txt"), "new");

        // the old file until the rebuild is served, then none
        var deadline = DateTime.UtcNow.AddSeconds(20);
        for (HttpResponseMessage reply; (reply = await ServerProcess.Http.GetAsync(url)).IsSuccessStatusCode && DateTime.UtcNow < deadline;)
            Assert.Equal("old", await reply.Content.ReadAsStringAsync());
        Assert.True(DateTime.UtcNow < deadline);
    }

    [Fact]
    public async Task A_slow_reader_gets_a_large_resource_whole_past_the_request_timeout()
    {
        var data = RandomNumberGenerator.GetBytes(16 << 20);
        using var big = await ServerProcess.Up("""{"gameShardCount":1,"resources":{"sourceDir":"client_packages","buildDir":"build/client_packages"}}""",
            dir => File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "client_packages")).FullName, "big.bin"), data));

        // a small fixed receive window, read slowly until past the entry's 10 s request timeout, then at full speed
        using var tcp = new TcpClient { ReceiveBufferSize = 1 << 16 };
        await tcp.ConnectAsync(IPAddress.Loopback, big.GamePort);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET /resources/{Convert.ToHexStringLower(SHA256.HashData(data))} HTTP/1.0\r\n\r\n"));
        var got = new MemoryStream();
        var chunk = new byte[16384];
        var slowUntil = DateTime.UtcNow.AddSeconds(12);
        for (int n; (n = await stream.ReadAsync(chunk)) > 0;)
        {
            got.Write(chunk, 0, n);
            if (DateTime.UtcNow < slowUntil) await Task.Delay(100);
        }

        var reply = got.ToArray();
        Assert.Equal(data, reply[(reply.AsSpan().IndexOf("\r\n\r\n"u8) + 4)..]);
    }
}
