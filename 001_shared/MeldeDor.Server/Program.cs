/*
 * Runs one game server from start to exit: it loads the configuration file, applies command-line
 * overrides, validates the result, builds the resource packs, starts the Node bridge and the
 * GameServer with its shards, registers the handler sets, sets up lobby information and an
 * optional heartbeat, and spawns the Node scripts host. One CancellationTokenSource ends the run,
 * and Ctrl+C, a request to /shutdown on the local HTTP endpoint, or the Node host exiting can each
 * cancel it. The main loop pumps server and bridge updates until then; afterwards scripts get a
 * serverShutdown event and each part is stopped in turn.
 */
namespace MeldeDor.Server;

using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.Json;
using MeldeDor.Server.Bridge;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;

internal class Program
{
    /// <summary>
    /// Returns 1 when loading the config, the network profile, validation or the resource build
    /// fails, or when the Node host died mid-run; otherwise 0.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        ServerLog.InstallCrashHandlers();

        // ahead of the first output, so the launcher can say where the record of this run is
        var logFile = ServerLog.Start(ServerLog.ResolveDir(args));

        Console.WriteLine("=== MeldeDor Game Server ===");
        if (logFile != null) Console.WriteLine($"[Log] writing {logFile} (the last 10 runs are kept)");

        var configPath = "server.json";
        // The loop does not stop at the first match, so the last --config wins: "--config a.json
        // --config b.json" loads b.json.
        for (var i = 0; i < args.Length; i++) if (args[i] == "--config" && i + 1 < args.Length) configPath = args[i + 1];

        ServerConfig config;
        try
        {
            config = ServerConfig.Load(configPath);
        }
        catch (ServerConfigException e)
        {
            Console.Error.WriteLine("[Config] ERROR: " + e.Message);
            // A failure is written to stderr and recorded through ServerLog.Fatal, then startup
            // ends with 1 before any port is opened.
            ServerLog.Fatal(ServerLog.FatalLine("config: " + e.Message, null));
            return 1;
        }

        // The network profile is validated before the server is built.
        try
        {
            // FromEnvironment rejects a malformed profile with ArgumentException, which ends
            // startup just like a config error.
            var profile = MeldeDor.Shared.Net.NetProfile.FromEnvironment();
            if (!profile.IsOff)
                Console.WriteLine("[Net] network profile " + profile.Describe() + ": every packet this server sends is delayed and may be lost");
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine("[Net] ERROR: " + e.Message);
            ServerLog.Fatal(ServerLog.FatalLine("net: " + e.Message, null));
            return 1;
        }

        Console.WriteLine($"[Config] listening on {Bind.Configure(config.BindAddress)} (bindAddress)");
        // ConfigureStreamingRange returns the range it actually applied, so a difference from the
        // configured value means the configured one was outside 1..300.
        var streamingRange = SpatialGrid.ConfigureStreamingRange(config.StreamingRange);
        if (streamingRange != config.StreamingRange)
            Console.WriteLine($"[Config] streamingRange {config.StreamingRange} is out of 1..300: using {streamingRange}");

        // Parse command-line arguments
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--node-args" && i + 1 < args.Length)
                config.Node.ExtraArgs = args[i + 1];
        }

        // The configured level is set before the second argument loop, so --verbose, -v or
        // --log-level can override it; among several such flags the last one in args wins.
        Logger.Level = config.LogLevel;

        // Parse command-line arguments
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length)
                config.GamePort = int.TryParse(args[i + 1], out var port) ? port : 0;
            if (args[i] == "--shards" && i + 1 < args.Length)
                config.GameShardCount = int.TryParse(args[i + 1], out var shards) ? shards : 0;
            if (args[i] == "--bridge-port" && i + 1 < args.Length)
                config.BridgePort = int.TryParse(args[i + 1], out var bridgePort) ? bridgePort : 0;
            if (args[i] == "--no-node")
                config.Node.Enabled = false;
            if (args[i] == "--verbose" || args[i] == "-v")
                Logger.Level = Microsoft.Extensions.Logging.LogLevel.Trace;
            if (args[i] == "--log-level" && i + 1 < args.Length)
                if (Enum.TryParse<Microsoft.Extensions.Logging.LogLevel>(args[i + 1], true, out var lvl))
                    Logger.Level = lvl;
            // Candidates are tried in order: as given, under the current directory, then under
            // ScriptsPath; the first existing file's text becomes TestScript. For an absolute
            // argument Path.Combine returns that path unchanged. When none exists, only a warning
            // is printed and startup goes on without a script.
            if (args[i] == "--script" && i + 1 < args.Length)
            {
                // Try multiple paths to find the test script
                var scriptArg = args[i + 1];
                var cwd = Directory.GetCurrentDirectory();
                var triedPaths = new[] {
                    scriptArg,  // As provided (relative or absolute)
                    Path.Combine(cwd, scriptArg),  // Relative to CWD
                    Path.Combine(config.Node.ScriptsPath, scriptArg)  // In scripts folder
                };

                var found = false;
                foreach (var path in triedPaths)
                {
                    if (File.Exists(path))
                    {
                        config.Node.TestScript = File.ReadAllText(path);
                        Console.WriteLine("[Config] Loaded test script from: " + path);
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    Console.WriteLine("[Config] Warning: Test script not found: " + scriptArg);
                    Console.WriteLine("[Config] Searched in: " + string.Join(", ", triedPaths));
                }
            }
        }

        try
        {
            // Validation runs only after every override has been applied, so values from the
            // command line are checked as well as those from the file.
            config.Validate(configPath);
        }
        catch (ServerConfigException e)
        {
            Console.Error.WriteLine("[Config] ERROR: " + e.Message);
            ServerLog.Fatal(ServerLog.FatalLine("config: " + e.Message, null));
            return 1;
        }

        // Build the resource packs before anything is served.
        ResourceStore resources;
        try
        {
            // Only the four caught exception types turn into exit code 1; any other exception from
            // the build propagates out of Main.
            resources = new ResourceStore(config.Resources.SourceDir, config.Resources.BuildDir,
                config.Resources.MaxFileBytes, config.Resources.MaxFiles);
            resources.Build();
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("[Config] ERROR: " + e.Message);
            ServerLog.Fatal(ServerLog.FatalLine("config: " + e.Message, null));
            return 1;
        }
        // Watching starts only after a successful first build.
        if (config.Resources.Watch) resources.Watch();

        // Initialize bridge
        var bridge = new NodeBridge();
        // The bridge gets the server reference before any handler set is built.
        var server = new GameServer
        {
            Resources = resources,
        };

        // Set the game server reference for resource streaming
        bridge.SetGameServer(server);

        // Register handlers
        var mpHandlers = new MPHandlers(server, bridge);
        var vehicleHandlers = new VehicleHandlers(server, bridge);
        var pedHandlers = new PedHandlers(server, bridge);
        var objectHandlers = new ObjectHandlers(server, bridge);
        var worldHandlers = new WorldHandlers(server, bridge);
        var voiceHandlers = new VoiceHandlers(server, bridge, server.VoiceRouter);
        var clientConfigsHandlers = new ClientConfigsHandlers(server, bridge);
        var configHandlers = new ConfigHandlers(config, bridge);

        // Declared ahead so the exit handler below can read it
        NodeRunner? nodeRunner = null;

        // Set only by the host's exit handler, and only when the run has not already been
        // cancelled.
        var nodeDied = false;   // set when the Node host dies mid-run

        // --test-mode is matched anywhere in args and takes no value.
        var testMode = args.Contains("--test-mode");

        // Start bridge
        bridge.Start(config.BridgePort);
        // Start the game server and its shards
        server.Start(config.GamePort, config.GameShardCount, voice: true);

        // addresses exempt from the per-address limit
        var shared = new HashSet<IPAddress>(config.SharedAddresses.Select(a => IPAddress.TryParse(a, out var ip) ? ip : null).OfType<IPAddress>());
        // The player count is passed as a callback, so lobby information reads the live count on
        // each query.
        var serverInfo = new ServerInfo(config.Name, config.MaxPlayers, config.Gamemode, () => server.OnlinePlayers, new RateLimit { Shared = shared }, config.Language);
        server.EnableInfo(serverInfo);   // serve lobby information
        // the lobby's keys live next to the server's config, or where the config says
        var lobbyPath = string.IsNullOrWhiteSpace(config.LobbyKeys)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)) ?? ".", "lobby-keys.json")
            : config.LobbyKeys;
        server.LobbyKeys = LobbyKeys.Load(lobbyPath);
        // CanonicalAddr yields null for an address it does not accept; the warning is printed only
        // when an address was actually configured.
        server.PublicAddressId = ServerAddress.CanonicalAddr(config.PublicAddress);
        if (!string.IsNullOrWhiteSpace(config.PublicAddress) && server.PublicAddressId is null)
            Logger.Warning("Lobby", "publicAddress is not canonical (host:port, lower-case host, IPv6 in [], punycode): it is ignored");

        // the heartbeat is optional: with no lobby token this server is off the list
        LobbyHeartbeat? heartbeat = null;
        // The token is trimmed before use, and the id the lobby returns is stored on the server
        // through OnServerId.
        if (!string.IsNullOrWhiteSpace(config.LobbyToken))
        {
            heartbeat = new LobbyHeartbeat(LobbyHeartbeat.Client(config.LobbyProxy), config.LobbyUrl, config.LobbyToken.Trim(),
                () => server.OnlinePlayers, config.MaxPlayers, config.Language);
            heartbeat.OnServerId = id => server.LobbyServerId = ServerAddress.LobbyId(id);
            heartbeat.Start();
        }
        // Read by the /status endpoint to report uptime.
        var startTime = DateTime.UtcNow;

        mpHandlers.RegisterAll();
        vehicleHandlers.RegisterAll();
        pedHandlers.RegisterAll();
        objectHandlers.RegisterAll();
        worldHandlers.RegisterAll();
        voiceHandlers.RegisterAll();
        clientConfigsHandlers.RegisterAll();
        configHandlers.RegisterAll();

        // Register cheat command handler
        var cheatHandler = new CheatCommandHandler(server);
        cheatHandler.Register();

        if (testMode)
        {
            var testHandler = new TestModeHandler(server);
            testHandler.Register();
            Console.WriteLine("TEST MODE enabled — test:* commands active");
        }

        // With gamePort 7000 and 4 shards this prints tcp 7000, udp 7001 for voice and udp
        // 7002..7005 for the shards, all taken from PortLayout.
        Console.WriteLine($"Game server: tcp {config.GamePort} (HTTP: info, join), udp {config.GamePort + PortLayout.VoiceOffset} (voice), udp {PortLayout.ShardPort(config.GamePort, 0)}..{PortLayout.ShardPort(config.GamePort, config.GameShardCount - 1)} ({config.GameShardCount} game shards)");
        Console.WriteLine($"Node.js bridge on port {config.BridgePort}");

        var cts = new CancellationTokenSource();

        // Spawn the host AFTER the bridge is listening, so its first connect lands.
        if (config.Node.Enabled)
        {
            // Copied here so a --bridge-port override also reaches the host.
            config.Node.BridgePort = config.BridgePort; // keep the host pointed at wherever the .NET bridge listens
            nodeRunner = new NodeRunner(config.Node);
            // the host is not restarted: when it exits, the server shuts down
            nodeRunner.OnExited += () =>
            {
                // When the run is already cancelled, the exit is part of shutdown and is not
                // treated as a failure; in both cases cts is cancelled.
                if (!cts.IsCancellationRequested)
                {
                    nodeDied = true; // a death mid-run, not part of shutdown
                    ServerLog.Fatal(ServerLog.FatalLine($"the Node scripts host exited with code {nodeRunner?.ExitCode}", nodeRunner?.RecentOutput()));
                }
                Console.WriteLine("[Server] Node.js exited, shutting down server");
                cts.Cancel();
            };
            // A failed start only prints a warning; the server keeps running without the host.
            if (!nodeRunner.Start())
                Console.WriteLine("[Server] Warning: Node.js failed to start");
        }
        else Console.WriteLine("[Server] Node.js disabled (--no-node or config)");

        Console.WriteLine("Press Ctrl+C to stop");

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default Ctrl+C action keeps the process alive so the loop ends
            // normally and the shutdown sequence below still runs.
            e.Cancel = true;
            cts.Cancel();
        };

        // HTTP shutdown endpoint for remote shutdown
        var httpPort = config.BridgePort + 1;
        var httpListener = new HttpListener();
        httpListener.Prefixes.Add($"http://localhost:{httpPort}/");

        // If the listener cannot start, the error is printed and the server runs without the HTTP
        // endpoint.
        try
        {
            httpListener.Start();
            Console.WriteLine($"HTTP shutdown endpoint: http://localhost:{httpPort}/shutdown");

            // The request loop runs in the background and is not awaited; it ends after
            // cancellation or once the listener is stopped.
            _ = Task.Run(async () =>
            {
                while (!cts.Token.IsCancellationRequested && httpListener.IsListening)
                {
                    try
                    {
                        var context = await httpListener.GetContextAsync();
                        var path = context.Request.Url?.AbsolutePath ?? "";

                        if (path == "/shutdown")
                        {
                            Console.WriteLine("[HTTP] Shutdown requested");
                            var response = System.Text.Encoding.UTF8.GetBytes("OK");
                            context.Response.ContentLength64 = response.Length;
                            await context.Response.OutputStream.WriteAsync(response);
                            context.Response.Close();
                            // The reply is written and closed before cancelling, so the caller
                            // receives OK.
                            cts.Cancel();
                        }
                        else if (path == "/status")
                        {
                            // Only the first two values of the grid statistics are reported, as
                            // grid.cells and grid.active; the other two are discarded.
                            var (playerCells, vehicleCells, _, _) = server.GetGridStats();
                            var status = System.Text.Json.JsonSerializer.Serialize(new
                            {
                                players = server.Players.Count(),
                                vehicles = server.Vehicles.Count(),
                                objects = server.Objects.Count(),
                                peds = server.Peds.Count(),
                                uptime = (long)(DateTime.UtcNow - startTime).TotalSeconds,
                                memoryMB = Environment.WorkingSet / 1024 / 1024,
                                grid = new { cells = playerCells, active = vehicleCells }
                            });
                            var response = System.Text.Encoding.UTF8.GetBytes(status);
                            context.Response.ContentType = "application/json";
                            context.Response.ContentLength64 = response.Length;
                            await context.Response.OutputStream.WriteAsync(response);
                            context.Response.Close();
                        }
                        else
                        {
                            // Any other path gets a bare 404 with no body.
                            context.Response.StatusCode = 404;
                            context.Response.Close();
                        }
                    }
                    catch (Exception) when (httpListener.IsListening) { }   // one request failed (its client gone): serve the next
                    catch (HttpListenerException) { break; }
                    catch (ObjectDisposedException) { break; }
                }
            });
        }
        catch (Exception e)
        {
            Console.WriteLine($"[HTTP] Failed to start: {e.Message}");
        }

        try
        {
            // Task.Delay with the token throws OperationCanceledException on cancellation, which
            // leaves the loop through the catch below.
            while (!cts.Token.IsCancellationRequested)
            {
                server.Update();
                bridge.Update();
                await Task.Delay(1, cts.Token);
            }
        }
        catch (OperationCanceledException) { }

        // Emit exit event to scripts and wait for them to complete
        bridge.EmitEvent("serverShutdown", null);

        // Give Node.js time to process the event and respond
        for (int i = 0; i < 10; i++)
        {
            // Ten rounds of update and a 20 ms wait pump the bridge for about 200 ms so the
            // scripts can answer serverShutdown; the delay has no token because cts is already
            // cancelled.
            bridge.Update();
            await Task.Delay(20);
        }

        // cts is already cancelled here, so if stopping the Node host raises its exit handler,
        // nodeDied stays false; the bridge is stopped last, after the host and the server.
        httpListener.Stop();
        nodeRunner?.Stop();
        heartbeat?.Dispose();
        server.Stop();
        bridge.Stop();

        Console.WriteLine("Server stopped");
        // Stopping normally, even after a host exit during shutdown, gives 0.
        return nodeDied ? 1 : 0;    // a host that died mid-run is a failed run
    }
}
