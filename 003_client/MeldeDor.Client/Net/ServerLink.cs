using LiteNetLib;
using System.Text.Json;
using LiteNetLib.Utils;
using MeldeDor.Shared.Net;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Net;

/// <summary>The client's link with the server — LiteNetLib over passphrased UDP.
/// <c>ServerLink</c> knows packets, events and the handshake; the transport is LiteNetLib.
/// Packets are read and written with the types and serializers of <c>MeldeDor.Shared</c>.</summary>
internal sealed class ServerLink : IDisposable
{
    /// <summary>Must match the magic the server's GameServer.OnConnectionRequest checks — a UDP datagram
    /// with another key is dropped before it reaches any handler.</summary>
    private const string ConnectionKey = "MeldeDor";

    /// <summary>The first byte of a voice Hello datagram.</summary>
    internal const byte VoiceHelloType = 1;

    /// <summary>The most reliable packets held until PlayerReady; more are dropped.</summary>
    private const int HeldMax = 64;

    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new();
    private readonly string _name;
    private readonly NetDataWriter _writer = new();
    private NetPeer? _peer;
    private string _host = "127.0.0.1";
    private bool _welcomed;
    private bool _loopbackBound;

    /// <summary>Reliable packets written before PlayerReady, in send order.</summary>
    private readonly List<(NetDataWriter Writer, DeliveryMethod Method, string Name)> _held = new();

    /// <summary>The lobby's task: POST /join to the gateway, answer with the shard's
    /// port and this player's token. Null when nothing is pending.</summary>
    private Task<JoinAnswer>? _join;

    /// <summary>The one HTTP client of the lobby's join, reused for the whole session.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>The answer of /join, on the join task.</summary>
    internal readonly record struct JoinAnswer(bool Ok, int Port, string Token, string Reason);

    public ServerLink(string name)
    {
        _name = name;
        _net = new NetManager(_listener) { AutoRecycle = true, UpdateTime = 15, DisconnectTimeout = 10000 };
        _listener.PeerConnectedEvent += _ => Log("connected, waiting for welcome");
        _listener.PeerDisconnectedEvent += OnDisconnected;
        _listener.NetworkReceiveEvent += OnReceive;
    }

    /// <summary>The locale of this player's machine, sent in PlayerReady.</summary>
    public string Language { get; set; } = "en";

    /// <summary>The player id the server linked to this connection (the welcome packet).</summary>
    public uint PlayerId { get; private set; }

    /// <summary>The token from the Welcome packet (16 bytes). The voice client presents it
    /// in its Hello datagram; before Welcome it is null.</summary>
    public byte[]? VoiceToken { get; private set; }

    /// <summary>The bytes to send as the voice Hello datagram, or null when there is no
    /// token yet. Byte 0 is <see cref="VoiceHelloType"/>.</summary>
    public byte[]? BuildVoiceHello()
    {
        byte[]? token = VoiceToken;
        if (token == null || token.Length != 16)
            return null;

        var packet = new byte[1 + token.Length];
        packet[0] = VoiceHelloType;
        token.CopyTo(packet, 1);
        return packet;
    }

    /// <summary>True from the welcome until the link is lost.</summary>
    public bool Ready { get; private set; }

    /// <summary>Keeps PlayerReady back while the game's load-in is not over on the
    /// client.</summary>
    public bool HoldPlayerReady { get; set; }

    /// <summary>The shard connection is up.</summary>
    public bool Connected => _peer?.ConnectionState == ConnectionState.Connected;

    /// <summary>The round-trip time to the server in milliseconds, -1 when not reported.</summary>
    public int PingMs => _peer?.Ping ?? -1;

    /// <summary>The player id from the welcome, once per link.</summary>
    public event Action<uint>? Welcomed;

    /// <summary>Packets dropped since the link was created: reliable ones held past the
    /// PlayerReady hold cap, and unreliable ones sent before the server was ready for
    /// them. Zero on a healthy session.</summary>
    internal int DroppedPackets { get; private set; }

    /// <summary>Reliable packets sent before PlayerReady, waiting for it.</summary>
    internal int HeldPackets => _held.Count;

    /// <summary>The link is gone: the reason, and whether the server kicked this player.</summary>
    public event Action<string, bool>? Lost;

    /// <summary>The server refused this player: the kick's kind plus an optional
    /// note, raised before <see cref="Lost"/>.</summary>
    public event Action<string, string>? Kicked;

    /// <summary>The players' state packet, passed as the reader positioned after the
    /// type byte.</summary>
    public event Action<NetPacketReader>? PlayersState;

    public event Action<PlayerStreamInPacket>? PlayerStreamIn;
    public event Action<uint>? PlayerStreamOut;
    public event Action<uint>? PlayerLeave;

    /// <summary>Event name and its JSON body, relayed to JavaScript scripts.</summary>
    public event Action<string, string>? ServerEvent;

    /// <summary>One chat line, relayed to the chat panel with the sender's id.</summary>
    public event Action<uint, string>? ChatMessage;

    public event Action<PedStreamInPacket>? PedStreamIn;
    /// <summary>(ped id, destroyed) — true for the destroy flavour, false for a
    /// plain stream-out.</summary>
    public event Action<uint, bool>? PedStreamOut;
    public event Action<PedUpdatePacket>? PedUpdate;
    public event Action<ObjectStreamInPacket>? ObjectStreamIn;
    public event Action<uint, bool>? ObjectStreamOut;

    public event Action<VehicleStreamInPacket>? VehicleStreamIn;
    public event Action<uint, bool>? VehicleStreamOut;
    public event Action<NetPacketReader>? VehiclesState;
    public event Action<uint, uint>? VehicleOwnerChange;
    public event Action<EntityDataPacket>? EntityData;
    public event Action<TeleportPacket>? Teleport;
    public event Action<HealthUpdatePacket>? HealthUpdate;

    public event Action<WorldStreamInPacket>? WorldStreamIn;
    /// <summary>The dissolved entity's kind and id.</summary>
    public event Action<EntityDataKind, uint>? WorldStreamOut;
    public event Action<WorldStatePacket>? WorldState;
    public event Action<DummyCreatePacket>? DummyCreate;
    public event Action<uint>? DummyDestroy;

    /// <summary>Start UDP and ask the gateway at the server's address and port for
    /// this player's shard; the shard connect follows once the join answers.</summary>
    public void Connect(string host, int port)
    {
        _host = host;

        // A socket bound to loopback cannot reach any other host: started again for it.
        if (_net.IsRunning && _loopbackBound && !IsLoopback(host))
        {
            Disconnect();
            _net.Stop();
        }
        if (!_net.IsRunning)
        {
            // Loopback targets get the explicit loopback addresses; every other
            // host binds the default socket.
            _loopbackBound = IsLoopback(host);
            if (_loopbackBound)
                _net.Start(System.Net.IPAddress.Loopback, System.Net.IPAddress.IPv6Loopback, 0);
            else
                _net.Start();
        }

        // A relink starts the session clean: a tick still queued from the last
        // join must not talk over a link that does not exist yet.
        Ready = false;
        _welcomed = false;
        PlayerId = 0;
        VoiceToken = null;
        DropHeld("a new join");

        Log($"joining {host}:{port}");
        _join = Task.Run(() => JoinAsync(host, port, HardwareSerial.Current, LobbyLoginEnv.Current));
    }

    /// <summary>The gateway's /join request body: the protocol version and the hardware
    /// ID — and, when a proof is given, the token and proof fields.</summary>
    internal static string JoinBody(string hardwareId, LobbyProof? proof = null) =>
        proof is { } p
            ? JsonSerializer.Serialize(new { protocol = Protocol.Version, hardwareId, lobbyToken = p.Token, pop = new { nonce = p.Nonce, sig = p.Sig } })
            : JsonSerializer.Serialize(new { protocol = Protocol.Version, hardwareId });

    /// <summary>Asks the gateway for this player's shard and token — the lobby side of
    /// the connect. Every failure is an answer, so the link's state machine has one
    /// shape: parked, failed, refused.</summary>
    internal static async Task<JoinAnswer> JoinAsync(string host, int port, string hardwareId = "",
        LobbyLoginEnv? login = null)
    {
        try
        {
            var ipv6 = host.Contains(':') && !host.StartsWith('[');
            var address = ipv6 ? $"[{host}]" : host;
            // The player's key proof, only when login details are given; without
            // them the body carries no proof.
            LobbyProof? proof = login is null ? null : await LobbyLogin.ProveAsync(
                Http, $"http://{address}:{port}", login, message => CoreLog.Write("join", message));
            var body = JoinBody(hardwareId, proof);
            using var response = await Http.PostAsync(
                $"http://{address}:{port}/join",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return new JoinAnswer(true,
                    root.GetProperty("port").GetInt32(),
                    root.GetProperty("token").GetString() ?? "", string.Empty);
            return new JoinAnswer(false, 0, string.Empty,
                root.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "refused" : "refused");
        }
        catch (Exception ex)
        {
            return new JoinAnswer(false, 0, string.Empty, $"unreachable: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void OnJoined(JoinAnswer answer)
    {
        if (!answer.Ok)
        {
            Log("join refused: " + answer.Reason);
            if (answer.Reason is "banned" or "version")
            {
                Kicked?.Invoke(answer.Reason, string.Empty);
                Fail($"join refused by the server: {answer.Reason}", true);
                return;
            }
            Fail($"join refused: {answer.Reason}", false);
            return;
        }

        try
        {
            Log($"joined: game shard udp {answer.Port}");
            _writer.Reset();
            _writer.Put(ConnectionKey);
            _writer.Put(answer.Token);
            _peer = _net.Connect(_host, answer.Port, _writer);
        }
        catch (Exception ex)
        {
            Fail($"cannot connect to {_host}:{answer.Port}: {ex.Message}");
        }
    }

    /// <summary>Once per frame: PlayerReady when the handshake completes, the join's
    /// answer, every datagram and every queued event.</summary>
    public void Poll()
    {
        SendPlayerReady();
        // The join task is checked here instead of awaited, so its answer is
        // handled on the polling thread.
        var join = _join;
        if (join is { IsCompleted: true })
        {
            _join = null;
            OnJoined(join.Result);
        }
        _net.PollEvents();
    }

    /// <summary>Reliable packets are held locally while the handshake is open and
    /// flushed with PlayerReady, in send order. A packet that must not be held
    /// (unreliable ones: the server does not know the player yet) is dropped instead,
    /// as is a reliable one past the hold cap.</summary>
    public void Send<T>(in T packet) where T : struct, IClientPacket
    {
        if (Ready && _peer != null)
        {
            _writer.Reset();
            PacketWriter.Write(_writer, packet);
            _peer.SendSim(_writer, packet.Delivery);
            return;
        }

        if (_welcomed && _peer != null && packet.Delivery is DeliveryMethod.ReliableOrdered or DeliveryMethod.ReliableUnordered && _held.Count < HeldMax)
        {
            var writer = new NetDataWriter();
            PacketWriter.Write(writer, packet);
            _held.Add((writer, packet.Delivery, typeof(T).Name));
            return;
        }

        DroppedPackets++;
        var reason = _peer == null || !_welcomed
            ? "not welcomed yet"
            : (packet.Delivery is DeliveryMethod.ReliableOrdered or DeliveryMethod.ReliableUnordered)
                ? $"{HeldMax} packets wait for PlayerReady already"
                : "unreliable, before PlayerReady";
        Log("dropped a " + typeof(T).Name + ": " + reason);
    }

    /// <summary>Send the packets held until PlayerReady, in send order.</summary>
    private void SendHeld()
    {
        if (_peer == null || _held.Count == 0)
            return;
        foreach (var held in _held)
            _peer.SendSim(held.Writer, held.Method);
        Log($"sent {_held.Count} packet(s) held until PlayerReady");
        _held.Clear();
    }

    /// <summary>Drop reliable packets held for PlayerReady — countably, with their
    /// type names. No packet is sent a second time.</summary>
    private void DropHeld(string why)
    {
        if (_held.Count == 0)
            return;
        DroppedPackets += _held.Count;
        Log($"dropped {_held.Count} packet(s) held until PlayerReady ({string.Join(", ", _held.Select(h => h.Name).Distinct())}): {why}");
        _held.Clear();
    }

    public void Disconnect()
    {
        _join = null;
        _peer?.Disconnect();
        _peer = null;
        Ready = false;
        _welcomed = false;
        DropHeld("disconnected");
    }

    /// <summary>Says disconnect to the server and pumps the peer until it is
    /// disconnected, up to <paramref name="waitMs"/>. True when a live link was
    /// asked to quit.</summary>
    public bool Quit(int waitMs)
    {
        var peer = _peer;
        var live = peer != null && peer.ConnectionState == ConnectionState.Connected;
        Disconnect();
        if (!live || peer == null)
            return false;

        var deadline = Environment.TickCount64 + Math.Max(0, waitMs);
        while (peer.ConnectionState != ConnectionState.Disconnected
               && Environment.TickCount64 < deadline)
        {
            _net.PollEvents();
            Thread.Sleep(5);
        }

        return true;
    }

    public void Dispose()
    {
        Disconnect();
        _net.Stop();
    }

    // LiteNetLib listener callbacks — raised on the polling (main) thread, so the
    // event-based listener is safe to use without a queue of our own.

    private void OnDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (peer != _peer)
            return;
        if (KickNotice.TryParse(info.Reason, info.AdditionalData, out var kind, out var note))
        {
            Kicked?.Invoke(kind, note);
            Fail($"kicked by the server: {kind}" + (note.Length > 0 ? $": {note}" : ""), true);
        }
        else
            Fail($"disconnected: {info.Reason}");
    }

    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        var type = default(ServerPacketType);
        try
        {
            type = (ServerPacketType)reader.GetByte();
            Dispatch(peer, reader, type);
        }
        catch (Exception ex)
        {
            // One packet that cannot be read costs that packet — not the link.
            Log($"cannot read a {type} packet: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void SendPlayerReady()
    {
        if (!_welcomed || Ready || HoldPlayerReady || _peer == null)
            return;
        Ready = true;
        _writer.Reset();
        var packet = new PlayerReadyPacket { Language = Language, HardwareId = HardwareSerial.Current };
        PacketWriter.Write(_writer, packet);
        _peer.SendSim(_writer, packet.Delivery);
        Log("PlayerReady sent");
        SendHeld();
    }

    private void Dispatch(NetPeer peer, NetPacketReader reader, ServerPacketType type)
    {
        switch (type)
        {
            case ServerPacketType.Welcome:
                var welcome = WelcomePacket.Deserialize(reader);
                PlayerId = welcome.PlayerId;
                VoiceToken = welcome.VoiceToken;
                _welcomed = true;
                Log($"welcome: player {PlayerId}");
                Welcomed?.Invoke(PlayerId);
                SendPlayerReady();
                break;
            case ServerPacketType.PlayersState:
                PlayersState?.Invoke(reader);
                break;
            case ServerPacketType.PlayerStreamIn: PlayerStreamIn?.Invoke(PlayerStreamInPacket.Deserialize(reader)); break;
            case ServerPacketType.PlayerStreamOut: PlayerStreamOut?.Invoke(PlayerStreamOutPacket.Deserialize(reader).PlayerId); break;
            case ServerPacketType.PlayerLeave: PlayerLeave?.Invoke(PlayerLeavePacket.Deserialize(reader).PlayerId); break;
            case ServerPacketType.ServerEvent:
                var serverEvent = ServerEventPacket.Deserialize(reader);
                ServerEvent?.Invoke(serverEvent.EventName, serverEvent.JsonData);
                break;
            case ServerPacketType.ChatMessage:
                var chat = ChatMessagePacket.Deserialize(reader);
                ChatMessage?.Invoke(chat.SenderId, chat.Message);
                break;
            case ServerPacketType.PedStreamIn: PedStreamIn?.Invoke(PedStreamInPacket.Deserialize(reader)); break;
            case ServerPacketType.PedStreamOut: PedStreamOut?.Invoke(PedStreamOutPacket.Deserialize(reader).PedId, false); break;
            case ServerPacketType.PedDestroy: PedStreamOut?.Invoke(PedDestroyPacket.Deserialize(reader).PedId, true); break;
            case ServerPacketType.PedUpdate: PedUpdate?.Invoke(PedUpdatePacket.Deserialize(reader)); break;
            case ServerPacketType.ObjectStreamIn: ObjectStreamIn?.Invoke(ObjectStreamInPacket.Deserialize(reader)); break;
            case ServerPacketType.ObjectStreamOut: ObjectStreamOut?.Invoke(ObjectStreamOutPacket.Deserialize(reader).ObjectId, false); break;
            case ServerPacketType.ObjectDestroy: ObjectStreamOut?.Invoke(ObjectDestroyPacket.Deserialize(reader).ObjectId, true); break;
            case ServerPacketType.VehicleStreamIn: VehicleStreamIn?.Invoke(VehicleStreamInPacket.Deserialize(reader)); break;
            case ServerPacketType.VehicleStreamOut: VehicleStreamOut?.Invoke(VehicleStreamOutPacket.Deserialize(reader).VehicleId, false); break;
            case ServerPacketType.VehicleDestroy: VehicleStreamOut?.Invoke(VehicleDestroyPacket.Deserialize(reader).VehicleId, true); break;
            case ServerPacketType.VehiclesState: VehiclesState?.Invoke(reader); break;
            case ServerPacketType.WorldStreamIn: WorldStreamIn?.Invoke(WorldStreamInPacket.Deserialize(reader)); break;
            case ServerPacketType.WorldStreamOut:
                var dissolved = WorldStreamOutPacket.Deserialize(reader);
                WorldStreamOut?.Invoke(dissolved.Kind, dissolved.Id);
                break;
            case ServerPacketType.WorldState: WorldState?.Invoke(WorldStatePacket.Deserialize(reader)); break;
            case ServerPacketType.DummyCreate: DummyCreate?.Invoke(DummyCreatePacket.Deserialize(reader)); break;
            case ServerPacketType.DummyDestroy: DummyDestroy?.Invoke(DummyDestroyPacket.Deserialize(reader).Id); break;
            case ServerPacketType.Teleport: Teleport?.Invoke(TeleportPacket.Deserialize(reader)); break;
            case ServerPacketType.HealthUpdate: HealthUpdate?.Invoke(HealthUpdatePacket.Deserialize(reader)); break;
            case ServerPacketType.EntityData: EntityData?.Invoke(EntityDataPacket.Deserialize(reader)); break;
            case ServerPacketType.VehicleOwnerChange:
                var change = VehicleOwnerChangePacket.Deserialize(reader);
                VehicleOwnerChange?.Invoke(change.VehicleId, change.NewOwnerId);
                break;
            case ServerPacketType.InitComplete:
            default:
                // Packet types not listed here are ignored.
                break;
        }
    }

    /// <summary>Mark the link as lost locally, drop what was held for PlayerReady and
    /// tell the subscribers why.</summary>
    private void Fail(string why, bool kicked = false)
    {
        // Everything reliable queued for PlayerReady dies with the link, with its
        // own count and log line — never a second send on the next link's handshake.
        DropHeld(why);

        // Fail marks the link as gone at once; the log still says why.
        Ready = false;
        _welcomed = false;
        _peer = null;
        Log(why);
        Lost?.Invoke(why, kicked);
    }

    private void Log(string text) => CoreLog.Write(_name, text);

    internal static bool IsLoopback(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip));
}
