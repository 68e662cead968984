// Stand-in for the MeldeDor lobby, started by hand. It listens on 127.0.0.1, answers the game server's
// heartbeat (POST /api/servers/heartbeat with the server's lobbyToken) with the server id it names, and
// writes, into the output folder: lobby-keys.json (its public key set, as the server loads it),
// login-token.txt (an ES256 login token for one account, bound to a new player key) and player-key.pem
// (that player's P-256 private key, PKCS#8 PEM, for the client's signer of the proof of presence).
// New keys on every start.
//
//   dotnet run --project stubs/Lobby -- [--port 31128] [--server-token dev-server-token]
//       [--server-id 127.0.0.1:31130] [--out .] [--account 42] [--name Tester]
//
// Server settings that point at it: "lobbyToken": "dev-server-token", "lobbyUrl": "http://127.0.0.1:31128",
// "lobbyProxy": "", and lobby-keys.json beside the server's config (or "lobbyKeys": "<out>/lobby-keys.json").
using System.Security.Cryptography;

namespace MeldeDor.Stubs.Lobby;

internal static class Program
{
    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>
        {
            ["--port"] = "31128", ["--server-token"] = "dev-server-token", ["--server-id"] = "127.0.0.1:31130",
            ["--out"] = ".", ["--account"] = "42", ["--name"] = "Tester",
        };
        for (var i = 0; i < args.Length; i += 2)
        {
            if (i + 1 >= args.Length || !options.ContainsKey(args[i]) || (args[i] == "--port" && !int.TryParse(args[i + 1], out _)))
            {
                Console.Error.WriteLine("usage: [--port <n>] [--server-token <t>] [--server-id <host:port>] [--out <folder>] [--account <digits>] [--name <name>]");
                return 2;
            }
            options[args[i]] = args[i + 1];
        }

        using var lobby = new LobbyStandIn(options["--server-token"], options["--server-id"], int.Parse(options["--port"]));
        using var player = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var dir = Directory.CreateDirectory(options["--out"]).FullName;
        lobby.WriteKeys(Path.Combine(dir, "lobby-keys.json"));
        File.WriteAllText(Path.Combine(dir, "login-token.txt"), lobby.IssueLogin(options["--account"], options["--name"], player));
        File.WriteAllText(Path.Combine(dir, "player-key.pem"), player.ExportPkcs8PrivateKeyPem());

        Console.WriteLine($"[Lobby] listening on {lobby.Url}, naming the server with token '{options["--server-token"]}' {options["--server-id"]}");
        Console.WriteLine($"[Lobby] wrote lobby-keys.json, login-token.txt (account {options["--account"]} '{options["--name"]}', 1 h) and player-key.pem to {dir}");
        Console.WriteLine("Press Ctrl+C to stop");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        string? last = null;
        while (!stop.Wait(500))
            if (lobby.Beats.LastOrDefault() is { ValueKind: not System.Text.Json.JsonValueKind.Undefined } beat && beat.ToString() != last)
                Console.WriteLine($"[Lobby] heartbeat {last = beat.ToString()}");   // each new report
        return 0;
    }
}
