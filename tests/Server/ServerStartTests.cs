using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

public class ServerStartTests
{
    [Theory]
    [InlineData(null, new string[0], "the config file does not exist")]
    [InlineData("{ \"name\": ", new string[0], "not valid JSON")]
    [InlineData("{}", new[] { "--bridge-port", "40000", "--port", "40001" }, "clashes with the bridge's TCP ports")]
    public void A_bad_or_missing_config_stops_the_start_with_its_message(string? config, string[] args, string message)
    {
        using var server = ServerProcess.Run(config, null, args);

        Assert.True(server.Process.WaitForExit(30000));
        Assert.Equal(1, server.Process.ExitCode);
        server.Process.WaitForExit();
        Assert.Contains("[Config] ERROR: ", server.Output);
        Assert.Contains(message, server.Output);
    }

    [Theory]
    [InlineData("""{"gameShardCount":1}""")]
    [InlineData("""{"gameShardCount":1,"node":{"scriptsPath":".","entryPoint":"server.json","executable":"no-such-node"}}""")]   // Node fails to start
    public async Task The_server_comes_up_answers_status_and_stops_on_shutdown(string config)
    {
        using var server = await ServerProcess.Up(config);

        var status = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Control + "/status"));
        Assert.Equal(0, (int)status["players"]!);
        Assert.NotNull(status["grid"]?["cells"]);

        Assert.Equal("OK", await ServerProcess.Http.GetStringAsync(server.Control + "/shutdown"));
        Assert.True(server.Process.WaitForExit(15000));
        Assert.Equal(0, server.Process.ExitCode);
        server.Process.WaitForExit();
        Assert.Contains("Server stopped", server.Output);
    }

    [Fact]
    public async Task A_server_bound_to_the_ipv6_wildcard_answers_on_ipv4_too()
    {
        using var server = await ServerProcess.Up("""{"gameShardCount":1,"bindAddress":"::"}""");

        var info = JObject.Parse(await ServerProcess.Http.GetStringAsync(server.Entry + "/info"));
        Assert.Equal(4, (int)info["protocol"]!);
    }
}
