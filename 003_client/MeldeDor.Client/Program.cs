using System.Diagnostics;
using System.Globalization;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Launcher;
using MeldeDor.Overlay;
using MeldeDor.Stubs.Browser;

namespace MeldeDor.Client;

/// <summary>
/// The standalone client: the launcher starts it with what to join, reads its MELDEDOR-EVENT lines
/// on stdout and may ask it to leave on stdin.
/// </summary>
internal static class Program
{
    /// <summary>The exit codes: left or ran out its time; a bad command line; the game's lock refused it.</summary>
    public const int ExitLeft = 0, ExitUsage = 2, ExitRefused = 3;

    const string Usage = """
        usage: MeldeDor.Client [--host <address>] [--port <entry port>] [options]
          --executor <block name>    the executor's shared block (default: the executor's own)
          --no-executor              run without a game
          --game-owner <name>        the owner the game's lock must carry (or MELDEDOR_GAME_OWNER)
          --game-lock-dir <dir>      the game lock's folder (or MELDEDOR_GAME_LOCK_DIR)
          --scripts <dir>            run these client scripts instead of the server's resources
          --no-download              do not download the server's resources
          --resources <dir>          the cache folder for downloaded resources
          --runtime <main.js>        the scripts runtime
          --node <path>              the Node that runs it
          --storage <dir>            where the scripts' storage goes
          --browser-profile <dir>    the browsers' profile folder
          --browsers-server-only     pages may load from the server's host only
          --language <code>          the language the server and scripts are told (default en)
          --build <name>             the build named to the executor
          --seconds <n>              leave after n seconds (default: run until told)
          --buffer-ms <ms>           a fixed playback buffer (default: adaptive)
          --population-off, --population-on   the game's ambient population
          --bot <circle|square|line> a bot that walks the shape beside the player
          --bot-size <m>, --bot-speed <m/s>, --bot-at <x,y,z>
        """;

    static int Main(string[] args)
    {
        CoreLog.InstallCrashHandlers();
        var options = Parse(args, out var error);
        if (options is null)
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine(Usage);
            return ExitUsage;
        }

        // The overlay where Win32 and WebView2 are: one BrowserHost, its own world layer, per profile.
        if (OperatingSystem.IsWindows())
        {
            options.BrowserBackendFactory = BrowserBackend.ForOverlay((overlay, profile) => new BrowserHost(overlay, profile), host => (BrowserHost)host);
            options.FindGameWindow = GameWindow;
        }
        else
        {
            // Elsewhere the renderer's stand-in (stubs/browser), which keeps the pages and answers their calls.
            options.BrowserBackendFactory = _ => new BrowserBackend(new StandInBrowserHost());
        }

        options.Events.Hello();
        using var core = new Core(options);
        StdinChannel.ForProcess(leave => core.RequestLeave(leave.Reason), text => CoreLog.Write("launcher", text))?.Start();
        core.Run(CancellationToken.None);
        return core.Refusal is null ? ExitLeft : ExitRefused;
    }

    /// <summary>The options from the command line, or null with what was wrong.</summary>
    internal static CoreOptions? Parse(string[] args, out string error)
    {
        var o = new CoreOptions { GameOwner = GameLock.OwnerFromEnvironment };
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            switch (name)
            {
                case "--no-executor": o.UseExecutor = false; continue;
                case "--no-download": o.DownloadResources = false; continue;
                case "--browsers-server-only": o.BrowsersServerOnly = true; continue;
                case "--population-off": o.PopulationOff = true; continue;
                case "--population-on": o.PopulationOff = false; continue;
            }

            if (i + 1 >= args.Length)
            {
                error = $"{name}: unknown, or its value is missing";
                return null;
            }

            var value = args[++i];
            var ok = true;
            switch (name)
            {
                case "--host": o.Host = value; break;
                case "--port": ok = int.TryParse(value, out var port) && port is > 0 and < 65536; o.Port = port; break;
                case "--executor": o.SharedMemory = value; break;
                case "--game-owner": o.GameOwner = value; break;
                case "--game-lock-dir": o.GameLockDir = value; break;
                case "--scripts": o.ScriptsDir = value; break;
                case "--resources": o.ResourcesDir = value; break;
                case "--runtime": o.RuntimeMain = value; break;
                case "--node": o.NodePath = value; break;
                case "--storage": o.StorageDir = value; break;
                case "--browser-profile": o.BrowserProfileDir = value; break;
                case "--language": o.Language = value; break;
                case "--build": o.Build = value; break;
                case "--seconds": ok = int.TryParse(value, out var seconds) && seconds >= 0; o.Seconds = seconds; break;
                case "--buffer-ms": ok = uint.TryParse(value, out var ms); o.BufferMs = ms; o.BufferFixed = true; break;
                case "--bot": o.BotShape = value; break;
                case "--bot-size": ok = float.TryParse(value, CultureInfo.InvariantCulture, out var size) && size > 0; o.BotSize = size; break;
                case "--bot-speed": ok = float.TryParse(value, CultureInfo.InvariantCulture, out var speed) && speed > 0; o.BotSpeed = speed; break;
                case "--bot-at":
                    var xyz = value.Split(',');
                    var at = new float[3];
                    ok = xyz.Length == 3 && xyz.Select((s, k) => float.TryParse(s, CultureInfo.InvariantCulture, out at[k])).All(b => b);
                    o.BotAt = new GxVec3(at[0], at[1], at[2]);
                    break;
                default:
                    error = $"{name}: unknown";
                    return null;
            }

            if (!ok)
            {
                error = $"{name} {value}: not a valid value";
                return null;
            }
        }

        error = string.Empty;
        return o;
    }

    /// <summary>The executor's process's main window, or 0 while it has none.</summary>
    static nint GameWindow(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.MainWindowHandle;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return 0;
        }
    }
}
