using System.Numerics;
using MeldeDor.Client.Net;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Tests.Server;

/// <summary>A game client made of the client's own ServerLink, joined to the started server through its entry
/// port. While a test waits it reports its position every 50 ms, as a client does, and keeps what the server sends.</summary>
internal sealed class GamePlayer : IDisposable
{
    public readonly ServerLink Link = new("player");
    public readonly List<uint> StreamedIn = [], StreamedOut = [], Left = [], Peds = [], Objects = [];
    public readonly Dictionary<uint, Vector3> Seen = [];   // the last position of each player in the PlayersState batches
    public readonly Dictionary<uint, string> Vehicles = [];   // streamed-in vehicle id -> model
    public readonly List<uint> VehiclesDestroyed = [];
    public readonly List<(uint Vehicle, uint Owner)> Owners = [];
    public readonly List<Vector3> World = [];   // the position of each world entity stream-in
    public readonly List<(string Name, string Json)> Events = [];
    public readonly List<(uint Sender, string Text)> Chat = [];
    public Vector3 At;
    private long stateAt;

    private GamePlayer(Vector3 at)
    {
        At = at;
        Link.PlayerStreamIn += p => StreamedIn.Add(p.PlayerId);
        Link.PlayerStreamOut += StreamedOut.Add;
        Link.PlayerLeave += Left.Add;
        Link.PlayersState += reader =>
        {
            for (int n = PlayersStateBatch.ReadCount(reader); n > 0; n--)
            {
                var entry = PlayerStateEntry.Deserialize(reader);
                Seen[entry.PlayerId] = entry.Position;
            }
        };
        Link.VehicleStreamIn += v => Vehicles[v.VehicleId] = v.Model;
        Link.VehicleStreamOut += (id, destroyed) => { Vehicles.Remove(id); if (destroyed) VehiclesDestroyed.Add(id); };
        Link.VehicleOwnerChange += (vehicle, owner) => Owners.Add((vehicle, owner));
        Link.PedStreamIn += p => Peds.Add(p.PedId);
        Link.ObjectStreamIn += o => Objects.Add(o.ObjectId);
        Link.WorldStreamIn += w => World.Add(w.Position);
        Link.ServerEvent += (name, json) => Events.Add((name, json));
        Link.ChatMessage += (sender, text) => Chat.Add((sender, text));
    }

    public uint Id => Link.PlayerId;

    /// <summary>Joins as the client does (POST /join, then the shard with the token) and waits for the Welcome.</summary>
    public static async Task<GamePlayer> Join(ServerProcess server, Vector3 at)
    {
        var player = new GamePlayer(at);
        player.Link.Connect("127.0.0.1", server.GamePort);
        Assert.True(await Until(() => player.Link.Ready, player), "no Welcome");
        return player;
    }

    /// <summary>The data of the last server event of that name, or null.</summary>
    public string? Event(string name) => Events.LastOrDefault(e => e.Name == name).Json;

    /// <summary>Polls the players until done, at most 10 s; true when done.</summary>
    public static async Task<bool> Until(Func<bool> done, params GamePlayer[] players)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < deadline)
        {
            foreach (var p in players) p.Poll();
            await Task.Delay(10);
        }
        return done();
    }

    private void Poll()
    {
        Link.Poll();
        if (!Link.Ready || Environment.TickCount64 - stateAt < 50) return;
        stateAt = Environment.TickCount64;
        Link.Send(new PlayerStatePacket { Position = At, Rotation = Quaternion.Identity });
    }

    public void Dispose() => Link.Dispose();
}
