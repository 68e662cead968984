using MeldeDor.Client.Executor;
using MeldeDor.Client.Launcher;
using MeldeDor.Client.Sync;

namespace MeldeDor.Client;

/// <summary>
/// What a <see cref="Core"/> is started with: the server to join, the game to drive, where its
/// files go. The program fills it from its command line.
/// </summary>
internal sealed class CoreOptions
{
    /// <summary>The server's entry address and port.</summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 31130;

    /// <summary>The executor's block name; null is the executor's default.</summary>
    public string? SharedMemory { get; set; }

    /// <summary>False runs without a game: no attach, nothing held for the load-in, no world reset.</summary>
    public bool UseExecutor { get; set; } = true;

    /// <summary>The owner the game's lock must carry, and the lock's directory (null: <see cref="GameLock.Dir"/>).</summary>
    public string? GameOwner { get; set; }
    public string? GameLockDir { get; set; }

    /// <summary>The client scripts' folder; null takes the server's resources when <see cref="DownloadResources"/>.</summary>
    public string? ScriptsDir { get; set; }
    public bool DownloadResources { get; set; } = true;

    /// <summary>The cache root for downloaded resources; null is <see cref="Net.ResourceSync.DefaultRoot"/>.</summary>
    public string? ResourcesDir { get; set; }

    /// <summary>The scripts runtime's main.js and the Node that runs it; null finds them.</summary>
    public string? RuntimeMain { get; set; }
    public string? NodePath { get; set; }

    /// <summary>Where the scripts' storage files go; null is under the local application data.</summary>
    public string? StorageDir { get; set; }

    /// <summary>The browsers' profile folder; null is one per server under the local application data.</summary>
    public string? BrowserProfileDir { get; set; }

    /// <summary>Pages may load from the server's host only.</summary>
    public bool BrowsersServerOnly { get; set; }

    /// <summary>Makes the browser backend for a profile folder; null where there is no browser.</summary>
    public Func<string, BrowserBackend>? BrowserBackendFactory { get; set; }

    /// <summary>The game's window from the executor's pid, or 0 while there is none.</summary>
    public Func<uint, nint>? FindGameWindow { get; set; }

    public string Language { get; set; } = "en";

    /// <summary>The build named in the executor hello.</summary>
    public string? Build { get; set; }

    /// <summary>How long to run; 0 is until told to leave.</summary>
    public int Seconds { get; set; }

    /// <summary>A fixed playback buffer of <see cref="BufferMs"/>; otherwise it adapts from there.</summary>
    public bool BufferFixed { get; set; }
    public uint BufferMs { get; set; } = PlaybackBuffer.StartMs;

    /// <summary>The game's ambient population turned off or on; null leaves it as the game has it.</summary>
    public bool? PopulationOff { get; set; }

    /// <summary>A bot that joins beside the player and walks a shape (circle, square, line).</summary>
    public string? BotShape { get; set; }
    public float BotSize { get; set; } = 5f;
    public float BotSpeed { get; set; } = 1.5f;

    /// <summary>Where the bot walks; null anchors it ahead of the player.</summary>
    public GxVec3? BotAt { get; set; }

    /// <summary>The launcher's lines on stdout.</summary>
    public LauncherEvents Events { get; set; } = new();
}
