using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Logger = MeldeDor.Server.Utils.Logger;

namespace MeldeDor.Server.Network;

public sealed partial class LobbyHeartbeat
{
    /// <summary>
    /// One beat: <c>POST {players, maxPlayers, language}</c> with <c>Authorization: Bearer &lt;token&gt;</c>;
    /// the Lobby answers <c>{serverId, interval?}</c>. Returns the seconds until the next beat:
    /// the Lobby's interval, <see cref="UnauthorizedRetryS"/> after a 401, else <see cref="DefaultIntervalS"/>.
    /// A failed beat is logged, never thrown, so the loop keeps beating.
    /// </summary>
    private async Task<int> BeatAsync(CancellationToken ct)
    {
        var body = JsonConvert.SerializeObject(new { players = players(), maxPlayers, language });
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            LastStatus = (int)response.StatusCode;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (!unauthorizedLogged)
                    Logger.Warning("Lobby", $"heartbeat refused (401): lobbyToken is not accepted; next try in {UnauthorizedRetryS} s");
                unauthorizedLogged = true;
                return UnauthorizedRetryS;
            }
            unauthorizedLogged = false;
            if (!response.IsSuccessStatusCode)
            {
                Logger.Warning("Lobby", $"heartbeat answered {LastStatus}");
                return DefaultIntervalS;
            }

            var reply = JObject.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (reply["serverId"] is { Type: JTokenType.String } id)
                OnServerId?.Invoke((string)id!);
            return reply["interval"] is { Type: JTokenType.Integer } interval
                ? Math.Clamp((int)interval, 1, UnauthorizedRetryS)
                : DefaultIntervalS;
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is HttpRequestException or TaskCanceledException or JsonException)
        {
            Logger.Warning("Lobby", $"heartbeat failed: {e.Message}");
            return DefaultIntervalS;
        }
    }
}
