using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Net;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

public partial class GameServer
{
    private readonly List<NetworkShard> shards = new();
    private ServerInfo info = new("MeldeDor server", int.MaxValue, "freeroam", () => 0, null, "en");

    private readonly Dictionary<uint, PlayerConnection> playersById = new();
    private readonly HashSet<string> bannedHardwareIds = new();
    private readonly Dictionary<uint, VehicleConnection> vehiclesById = new();
    private readonly Dictionary<uint, ObjectConnection> objectsById = new();
    private readonly Dictionary<uint, PedConnection> pedsById = new();
    private uint nextPlayerId = 1;
    // node-assigned ids resolve against these first
    private readonly EntityIdAllocator vehicleIds = new();
    private readonly EntityIdAllocator objectIds = new();
    private readonly EntityIdAllocator pedIds = new();
    private readonly object lockObject = new();
    private readonly SpatialGrid spatialGrid = new();
    private readonly MeldeDor.Server.Voice.VoiceServer voiceServer = new(null);
    private readonly MeldeDor.Server.Voice.VoiceRouter voiceRouter = new();
    private readonly Stopwatch updateStopwatch = Stopwatch.StartNew();

    private InfoListener? entry;

    private long joinCounter;
    private long lastUpdateTicks;
    private float broadcastTimer;
    private float streamingTimer;
    private float staleOwnerTimer;
    private float voiceFlushTimer;

    private const float BroadcastInterval = 0.05f;
    private const float VoiceFlushInterval = 0.02f;
    private const float StreamingCheckInterval = 0.5f;
    private const float StaleOwnerCheckInterval = 1f;
    private const float StaleOwnerTimeoutSeconds = 5f;
    private const float DistantUpdateInterval = 3f;
    private const int MaxPlayersPerPacket = PlayersStateBatch.MaxEntriesPerPacket;
    private const int MaxVehiclesPerPacket = VehiclesStateBatch.MaxEntriesPerPacket;
    public const long LookIntervalMs = 500;
    private const float InputChangeThreshold = 0.05f;
    private const int FlowHighWaterPackets = 96;
    private const long PendingEventsMaxBytes = 8 * 1024 * 1024;

    // join tokens. Settable before Start().
    public JoinTokens? Tokens { get; set; } = new(null);

    // lobby handshake challenges — point-of-presence nonces a /join can bind to.
    public JoinChallenges? Challenges { get; set; } = new(null, 20000, 32);

    // Login log line per outcome: a refused login is not silent — the player
    // joins as a guest either way, but it is visible. Defaults to the server log; a test
    // or an embedding node can point it anywhere.
    public Action<string> LoginLog { get; set; } = line => Logger.Info("Lobby", line);

    // decided at Start(): mandatory for a dedicated game server, optional
    // for a co-host where the port is the LiteNetLib discovery port.
    private bool tokensRequired = true;

    // where a recorded packet stream goes. When left null, Start() reads it from the environment.
    public PacketRecorder? Recorder { get; set; }

    // >0 makes every "ready" player wait until this long after their first state report before
    // the initial world stream — see HandlePlayerReady.
    internal static int ReadyWaitMs { get; set; } = 800;

    /// <summary>The loopback http port the entry channel answers on — the lobby probe
    /// address. 0 before Start().</summary>
    public int LocalPort => EntryPort;

    /// <summary>The co-hosted voice listener.</summary>
    internal MeldeDor.Server.Voice.VoiceServer? Voice => voiceServer;

    /// <summary>The voice channel and mute router.</summary>
    public MeldeDor.Server.Voice.VoiceRouter VoiceRouter => voiceRouter;

    // client and node origin resources. Settable before Start().
    // The store and the limit compose — the store keeps what it has, the limit decides what
    // it will take from a participant's traffic.
    public ResourceStore? Resources { get; set; }
    public RateLimit? ResourceLimit { get; set; }

    /// <summary>The entry channel's TCP port. 0 before Start().</summary>
    public int EntryPort => entry?.Port ?? 0;

    /// <summary>Every game shard's UDP port, shard order. Before Start() this is the configured
    /// range; after, the kernel-assigned ones — resolved when the socket binds.</summary>
    public IReadOnlyList<int> ShardPorts => shards.Select(s => s.Port).ToList();

    /// <summary>Lobby keys used to verify lobby logins and to answer challenges.
    /// Null or an empty set keeps the accounts layer off.</summary>
    public LobbyKeys? LobbyKeys { get; set; }

    /// <summary>What this instance answers to in a lobby, set by the node before Start().</summary>
    public string? LobbyServerId { get; set; }

    /// <summary>The identifier published for this instance when no lobby server id is set.</summary>
    public string? PublicAddressId { get; set; }

    /// <summary>What this instance answers to — the lobby server id, falling back to the public address.</summary>
    public string? OwnServerId => LobbyServerId ?? PublicAddressId;

    /// <summary>Overrides the join-token requirement Start()'s <c>gamePort</c> argument otherwise decides.
    /// Left null: mandatory where the game gets a port of its own, optional where it does not.</summary>
    public bool? RequireJoinToken { get; set; }

    /// <summary>Connected players across every game shard.</summary>
    public int OnlinePlayers
    {
        get
        {
            int n = 0;
            for (int i = 0; i < shards.Count; i++) n += shards[i].PlayerCount;
            return n;
        }
    }

    /// <summary>Answers unconnected info queries on every game shard with the given server info.
    /// Must be called after Start().</summary>
    public void EnableInfo(ServerInfo info)
    {
        if (shards.Count == 0) throw new InvalidOperationException("EnableInfo after Start");
        this.info = info;
        foreach (var shard in shards)
        {
            var reply = new byte[ServerInfo.ReplyBytes];
            var net = shard.NetManager;
            net.UnconnectedMessagesEnabled = true;
            shard.Listener.NetworkReceiveUnconnectedEvent += (from, reader, type) =>
            {
                if (type == UnconnectedMessageType.BasicMessage &&
                    this.info.TryReply(reader.GetRemainingBytesSpan(), from.Address, Environment.TickCount64, reply))
                    net.SendUnconnectedMessage(reply, from);
            };
        }
    }

    public event Action<PlayerConnection>? OnPlayerConnected;
    public event Action<PlayerConnection>? OnPlayerDisconnected;
    public event Action<PlayerConnection>? OnPlayerReady;
    public event Action<PlayerConnection, string>? OnPlayerLook;
    public event Action<VehicleConnection, string>? OnVehicleLook;
    public event Action<PlayerConnection, string>? OnPlayerChat;
    public event Action<PlayerConnection, string>? OnPlayerCommand;
    public event Action<PlayerConnection, string, string>? OnClientEvent;
    public event Action<PlayerConnection, uint, byte, float>? OnPlayerHit;
    public event Action<PlayerConnection, uint, float>? OnPedHit;
    /// <summary>A client-reported damage event, validated and deduplicated.</summary>
    public event Action<GameDamage>? OnGameDamage;
    public event Action<IEnumerable<PlayerConnection>>? OnPlayersBroadcast;
    public event Action<PlayerConnection, VehicleConnection, byte>? OnPlayerEnterVehicle;
    public event Action<PlayerConnection, VehicleConnection>? OnPlayerExitVehicle;
    public event Action<PlayerConnection, VehicleConnection, byte>? OnPlayerStartEnterVehicle;
    public event Action<PlayerConnection, VehicleConnection>? OnPlayerStartExitVehicle;
    public event Action<PlayerConnection, PlayerConnection>? OnPlayerStreamIn;
    public event Action<PlayerConnection, PlayerConnection>? OnPlayerStreamOut;
    public event Action<PlayerConnection, uint, uint>? OnPlayerWeaponChange;
    public event Action<VehicleConnection>? OnVehicleCreated;
    public event Action<VehicleConnection>? OnVehicleDestroyed;
    public event Action<VehicleConnection, uint>? OnVehicleOwnerChanged;
    public event Action<IEnumerable<VehicleConnection>>? OnVehiclesBroadcast;

    // === Object Events ===
    public event Action<ObjectConnection>? OnObjectCreated;
    public event Action<ObjectConnection>? OnObjectDestroyed;

    // === Ped Events ===
    public event Action<PedConnection>? OnPedCreated;
    public event Action<PedConnection>? OnPedDestroyed;

    // === Public accessors ===
    public IEnumerable<PlayerConnection> Players => playersById.Values;
    public IEnumerable<VehicleConnection> Vehicles => vehiclesById.Values;
    public IEnumerable<ObjectConnection> Objects => objectsById.Values;
    public IEnumerable<PedConnection> Peds => pedsById.Values;

    private readonly DamageDedupe damageDedupe = new();

    // entity data
    public EntityData Data { get; } = new();

    private readonly Dictionary<(EntityDataKind Kind, uint Id), WorldEntity> world = new();
    private readonly Dictionary<uint, int> dummies = new();
    private readonly List<PlayerConnection> heldReady = new();

    // World entities: null-geometry generic entities, streamed to every
    // peer in range
    public IReadOnlyCollection<WorldEntity> WorldEntities { get { lock (lockObject) return world.Values.ToList(); } }

    /// <summary>Reads or changes a world entity under the server's lock — every world
    /// transform crosses the same lock as spawn and destroy, unlocked reads and writes
    /// raced. Whatever moves comes back in one whole packet per peer streaming it.</summary>
    public void WorldSet(EntityDataKind kind, uint id, Action<WorldEntity> change)
    {
        lock (lockObject)
        {
            if (!world.TryGetValue((kind, id), out var e)) world[(kind, id)] = e = new WorldEntity(kind, id);
            var before = e.Position;
            change(e);
            foreach (var p in playersById.Values)
                StreamWorldEntity(p, e, moved: e.Position != before);
        }
    }

    /// <summary>Streams a dummy entity on a resource's behalf to every ready player;
    /// a player becoming ready later receives it then.</summary>
    public void DummyCreate(uint id, int dummyType)
    {
        lock (lockObject)
        {
            dummies[id] = dummyType;
            foreach (var p in playersById.Values)
                if (p.IsReady)
                    SendDummy(p.Peer, id, dummyType);
        }
    }

    /// <summary>Retires a dummy at every ready client and drops its entity data.</summary>
    public void DummyDestroy(uint id)
    {
        lock (lockObject)
        {
            if (!dummies.Remove(id)) return;
            foreach (var p in playersById.Values)
                if (p.IsReady) Send(p.Peer, new DummyDestroyPacket { Id = id });
            Data.Remove(EntityDataKind.Dummy, id);
        }
    }

    public int DummyCount { get { lock (lockObject) return dummies.Count; } }

    private void SendDummy(NetPeer peer, uint id, int dummyType)
    {
        SendEntityData(peer, EntityDataKind.Dummy, id);
        Send(peer, new DummyCreatePacket { Id = id, DummyType = dummyType });
    }

    /// <summary>Retires a world entity everywhere — held state on every peer, the map,
    /// and the entity's data (a decoration takes its variables with it).</summary>
    public void WorldDestroy(EntityDataKind kind, uint id)
    {
        lock (lockObject)
        {
            if (!world.Remove((kind, id))) return;
            foreach (var p in playersById.Values)
                if (p.StreamedWorld.Remove((kind, id)) && p.IsReady)
                    Send(p.Peer, new WorldStreamOutPacket { Kind = kind, Id = id });
            Data.Remove(kind, id);
        }
    }

    private void UpdateWorldStreaming(PlayerConnection player)
    {
        foreach (var e in world.Values) StreamWorldEntity(player, e, moved: false);
    }

    private void StreamWorldEntity(PlayerConnection player, WorldEntity e, bool moved)
    {
        if (!player.IsReady) return;
        bool inRange = e.SeenBy(player);
        bool held = player.StreamedWorld.Contains((e.Kind, e.Id));
        if (inRange && (!held || moved))
        {
            player.StreamedWorld.Add((e.Kind, e.Id));
            if (!held) SendEntityData(player.Peer, e.Kind, e.Id);
            Send(player.Peer, new WorldStreamInPacket { Kind = e.Kind, Id = e.Id, Position = e.Position });
        }
        else if (!inRange && held)
        {
            player.StreamedWorld.Remove((e.Kind, e.Id));
            Send(player.Peer, new WorldStreamOutPacket { Kind = e.Kind, Id = e.Id });
        }
    }

    // === Main loop ===
    // gamePort comes from server.json, which is the authority.
    // 0 = no fixed game port: the first shard shares the entry port when join tokens are
    // optional, otherwise every shard takes an ephemeral port.
    // shardCount: how many game-channel sockets to listen on at
    // once — independent "servers" inside one process, used only to spread load.
    public void Start(int gamePort, int shardCount = 1, bool voice = false)
    {
        if (shardCount < 1) throw new ArgumentOutOfRangeException(nameof(shardCount), "shardCount must be >= 1");

        // Reject a configured port that would overflow the port layout.
        if (gamePort != 0)
        {
            string? portError = PortLayout.Check(gamePort, shardCount, null);
            if (portError != null) throw new ArgumentOutOfRangeException(nameof(gamePort), portError);
        }

        tokensRequired = RequireJoinToken ?? gamePort != 0;

        if (Recorder == null)
        {
            // recording is opted into through the environment
            Recorder = PacketRecorder.FromEnvironment();
        }
        if (Recorder != null)
            Logger.Info(nameof(GameServer), $"recording every client packet to {Recorder.Path} (MELDEDOR_RECORD)");

        if (NetDebug.Logger == null) NetDebug.Logger = new LiteNetLibLogAdapter();

        entry = new InfoListener(() => info, HandleJoin, () => Resources, ResourceLimit, HandleChallenge);
        entry.Start(Bind.Address, gamePort);

        for (int i = 0; i < shardCount; i++)
        {
            var shard = new NetworkShard(i);
            shard.Listener.ConnectionRequestEvent += req => OnConnectionRequest(shard, req);
            shard.Listener.PeerConnectedEvent += peer => OnPeerConnected(shard, peer);
            shard.Listener.PeerDisconnectedEvent += (peer, info) => OnPeerDisconnected(shard, peer, info);
            shard.Listener.NetworkReceiveEvent += OnNetworkReceive;

            if (gamePort != 0)
                shard.Start(gamePort + PortLayout.FirstShardOffset + i);
            else if (i == 0 && !tokensRequired)
                // pure co-host: this socket IS the discovery port — fall back to an ephemeral one only if that port is already in use
                try { shard.Start(entry.Port); }
                catch (Exception) { shard.Start(0); }
            else
                shard.Start(0);

            shards.Add(shard);
        }

        Logger.Info(nameof(GameServer), $"Started: entry tcp {EntryPort}, {shardCount} game shard(s) udp {string.Join(", ", ShardPorts)}");
        Logger.Info(nameof(GameServer), $"Streaming: range={SpatialGrid.StreamingRange}, cell={SpatialGrid.CELLSIZE}");

        if (voice && gamePort != 0)
            voiceServer.Start(gamePort + PortLayout.VoiceOffset, CollectVoiceListeners);
    }

    public void Stop()
    {
        entry?.Dispose();
        foreach (var shard in shards) shard.Stop();
        voiceServer.Stop();

        var recorder = Recorder;
        if (recorder != null)
        {
            recorder.Dispose();
            Logger.Info(nameof(GameServer), $"recording closed: {recorder.Count} packets in {recorder.Path}");
            Recorder = null;
        }

        Logger.Info(nameof(GameServer), "Stopped");
    }

    // === Main Update Loop ===
    public void Update()
    {
        FlushEntityData();
        FlushHeldReady();

        try
        {
            foreach (var shard in shards) shard.Update();
        }
        catch (Exception ex)
        {
            Logger.Trace(nameof(GameServer), $"PollEvents error: {ex.Message}");
        }

        try { DrainPendingEvents(); ProcessPendingDisconnects(); }
        catch (Exception ex) { Logger.Trace(nameof(GameServer), $"Pending-events drain error: {ex.Message}"); }

        try { voiceServer.PollEvents(); }
        catch (Exception ex) { Logger.Trace(nameof(GameServer), $"Voice poll error: {ex.Message}"); }

        long now = updateStopwatch.ElapsedTicks;
        float deltaTime = (float)(now - lastUpdateTicks) / Stopwatch.Frequency;
        lastUpdateTicks = now;

        // === State broadcast with streaming filter ===
        if (Cadence.Tick(ref broadcastTimer, deltaTime, BroadcastInterval))
        {
            try { BroadcastStatesWithStreaming(); }
            catch (Exception ex) { Logger.Trace(nameof(GameServer), $"Broadcast error: {ex.Message}"); }
        }

        voiceFlushTimer += deltaTime;
        if (voiceFlushTimer >= VoiceFlushInterval)
        {
            voiceFlushTimer = 0;
            try { voiceServer.FlushTick(); }
            catch (Exception ex) { Logger.Trace(nameof(GameServer), $"Voice flush error: {ex.Message}"); }
        }

        // === Streaming zone update ===
        streamingTimer += deltaTime;
        if (streamingTimer >= StreamingCheckInterval)
        {
            streamingTimer = 0;
            try { UpdateStreamingZones(); }
            catch (Exception ex) { Logger.Trace(nameof(GameServer), $"Streaming error: {ex.Message}"); }
        }

        // === Ownerless vehicle ownership check (ghost driver detection) ===
        staleOwnerTimer += deltaTime;
        if (staleOwnerTimer >= StaleOwnerCheckInterval)
        {
            staleOwnerTimer = 0;
            try { CheckStaleVehicleOwners(); }
            catch (Exception ex) { Logger.Trace(nameof(GameServer), $"Stale owner check error: {ex.Message}"); }

            CheckShardReceiveStalls();
        }
    }

    // A shard whose received-packet count stops moving while it still has players is logged as stalled.
    private DateTime[]? shardRecvChangedAt;
    private long[]? shardRecvCounts;

    private void CheckShardReceiveStalls()
    {
        var now = DateTime.UtcNow;
        if (shardRecvCounts == null || shardRecvCounts.Length != shards.Count)
        {
            shardRecvCounts = new long[shards.Count];
            shardRecvChangedAt = new DateTime[shards.Count];
            for (int i = 0; i < shards.Count; i++) shardRecvChangedAt![i] = now;
        }

        for (int i = 0; i < shards.Count; i++)
        {
            var shard = shards[i];
            long received = shard.NetManager.Statistics.PacketsReceived;
            if (received != shardRecvCounts[i]) { shardRecvCounts[i] = received; shardRecvChangedAt![i] = now; continue; }
            if (shard.PlayerCount <= 0) continue;

            double silent = (now - shardRecvChangedAt![i]).TotalSeconds;
            if (silent >= 3) Logger.Error(nameof(GameServer), $"Shard {shard.Index} (port {shard.Port}) receive STALLED for {silent:F0}s with {shard.PlayerCount} players (packetsReceived frozen at {received})");
        }
    }

    /// <summary>
    /// Releases ownership of any vehicle whose owner is no longer driving it and
    /// whose state has not been updated for a while.
    /// </summary>
    private void CheckStaleVehicleOwners()
    {
        var now = DateTime.UtcNow;
        foreach (var vehicle in vehiclesById.Values)
        {
            if (vehicle.OwnerId == 0) continue;

            bool ownerIsDriving = playersById.TryGetValue(vehicle.OwnerId, out var owner) && owner.OccupiedVehicleId == vehicle.VehicleId;
            if (ownerIsDriving) continue;

            if ((now - vehicle.LastUpdate).TotalSeconds > StaleOwnerTimeoutSeconds)
            {
                Logger.Trace(nameof(GameServer), $" Ghost owner {vehicle.OwnerId} of vehicle {vehicle.VehicleId} went stale — releasing");
                SetVehicleOwner(vehicle.VehicleId, 0);
            }
        }
    }

    // === Send helpers ===
    private static void Send<T>(NetPeer peer, in T packet) where T : struct, IServerPacket
    {
        var writer = PooledWriter.Rent();
        PacketWriter.WriteServer(writer, packet);
        peer.SendSim(writer, packet.Delivery);
    }
}
