using System.Net;
using MeldeDor.Server.Utils;
using Logger = MeldeDor.Server.Utils.Logger;

namespace MeldeDor.Server.Network;

/// <summary>
/// Heartbeat to the Lobby: <c>POST {lobby}/api/servers/heartbeat</c>, authenticated
/// with the server token and reporting players, max players and language.
/// </summary>
public sealed partial class LobbyHeartbeat : IDisposable
{
    public const int DefaultIntervalS = 30;
    public const int UnauthorizedRetryS = 300;

    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly string? token;
    private readonly Func<int> players;
    private readonly int maxPlayers;
    private readonly string language;
    private readonly CancellationTokenSource stop = new();
    private bool unauthorizedLogged;

    public LobbyHeartbeat(HttpClient http, string lobbyUrl, string? token,
        Func<int> players, int maxPlayers, string language = "en")
    {
        this.http = http;
        endpoint = new Uri(new Uri(lobbyUrl.TrimEnd('/') + "/"), "api/servers/heartbeat");
        this.token = token;
        this.players = players;
        this.maxPlayers = maxPlayers;
        this.language = language;
    }

    /// <summary>Called with the server identity (its URL as the Lobby sees it).</summary>
    public Action<string>? OnServerId { get; set; }

    /// <summary>Last HTTP status received.</summary>
    public int LastStatus { get; private set; }

    /// <summary>
    /// HttpClient for the Lobby with proxy only for this traffic:
    /// <paramref name="proxy"/> is <c>host:port</c> (or a full URI).
    /// </summary>
    public static HttpClient Client(string? proxy)
    {
        var handler = new HttpClientHandler();
        if (!string.IsNullOrWhiteSpace(proxy))
        {
            string uri = proxy.Contains("://", StringComparison.Ordinal) ? proxy : "http://" + proxy;
            handler.Proxy = new WebProxy(uri);
            handler.UseProxy = true;
        }
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Background loop: beat, then wait the number of seconds the beat returned.</summary>
    public void Start()
    {
        // The loop runs on the thread pool and Start returns at once. The task is not kept, so
        // Dispose is the only way to end it.
        _ = Task.Run(async () =>
        {
            Logger.Info("Lobby", $"heartbeat to {endpoint}");
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // The wait comes from each beat's return value, so the interval is decided per
                    // beat rather than fixed.
                    int next = await BeatAsync(stop.Token).ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(next), stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    public void Dispose()
    {
        // Cancel runs before the client is disposed so the pending delay or request ends by
        // cancellation and the loop exits.
        stop.Cancel();
        http.Dispose();
    }
}
