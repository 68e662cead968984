using System.Buffers;
using LiteNetLib;
using LiteNetLib.Utils;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Voice;

namespace MeldeDor.Server.Voice;

/// <summary>
/// Nothing here locks. Receive events run inside PollEvents, so PollEvents, FlushTick and the
/// disconnect calls must share one thread.
/// </summary>
public class VoiceServer
{
    private readonly EventBasedNetListener listener = new();
    private readonly NetManager netManager;
    private readonly Dictionary<LiteNetLib.NetPeer, uint> peerToPlayer = [];
    private readonly Dictionary<uint, LiteNetLib.NetPeer> playerToPeer = [];

    // Frames received since the last flush, sent on at the end of each tick. Payloads are
    // rented from ArrayPool and returned once the tick is flushed.
    private readonly Dictionary<uint, List<PooledFrame>> incoming = [];
    private readonly Dictionary<uint, List<(uint speaker, PooledFrame frame)>> outgoing = [];
    private readonly NetDataWriter writer = new();
    private readonly VoiceTokens tokens;
    private Func<uint, List<uint>> collectListeners;

    /// <summary>
    ///     The tokens are passed in by the owner so they can be issued elsewhere and redeemed
    ///     here. Passing null keeps a private table.
    /// </summary>
    public VoiceServer(VoiceTokens tokens = null)
    {
        this.tokens = tokens ?? new VoiceTokens();
        // UpdateTime is in ms. A peer silent for 10000 ms (10 s) is disconnected.
        netManager = new NetManager(listener)
        {
            AutoRecycle = true,
            UpdateTime = 15,
            DisconnectTimeout = 10000
        };
    }

    /// <summary>
    ///     Issues a one-shot token for the player to open a voice association with.
    ///     `from` is the MeldeDor channel's own address — the one the token arrives on.
    /// </summary>
    public byte[] IssueToken(uint playerId, System.Net.IPAddress from)
    {
        return tokens.Issue(playerId, from);
    }

    /// <summary>Test hook: the tokens this server redeems, and their clock.</summary>
    internal VoiceTokens Tokens => tokens;


    /// <summary>True once the player holds a voice association.</summary>
    public bool IsAssociated(uint playerId)
    {
        return playerToPeer.ContainsKey(playerId);
    }


    public int Port => netManager.LocalPort;

    public void Start(int port, Func<uint, List<uint>> collectListeners)
    {
        this.collectListeners = collectListeners;

        // Every connection is accepted. Frames count only after a Hello redeems a token.
        listener.ConnectionRequestEvent += request => request.Accept();
        listener.NetworkReceiveEvent += OnNetworkReceive;
        listener.PeerDisconnectedEvent += (peer, _) => RemovePeer(peer);

        if (!Network.Bind.Start(netManager, port))
            throw new Exception($"VoiceServer: failed to bind UDP voice port {port}");

        Logger.Info(nameof(VoiceServer), $"Voice socket listening on port {netManager.LocalPort}");
    }

    public void PollEvents()
    {
        netManager.PollEvents();
    }

    public void Stop()
    {
        netManager.Stop();
        // Pending payloads go back to the pool. outgoing is already empty between ticks.
        ClearIncoming();
        peerToPlayer.Clear();
        playerToPeer.Clear();
    }

    /// <summary>Called when GameServer is told a player left: drop the association.</summary>
    public void OnPlayerDisconnected(uint playerId)
    {
        tokens.Revoke(playerId);
        // The peer stays connected until it times out. Without its mapping, its frames are
        // ignored.
        if (playerToPeer.Remove(playerId, out var peer))
            peerToPlayer.Remove(peer);
    }

    /// <summary>
    ///     Fans the frames received since the last flush out to their listeners, one
    ///     datagram per listener.
    /// </summary>
    public void FlushTick()
    {
        if (incoming.Count == 0)
            return;

        // Group by destination: one packet carries every speaker's frame for this listener.
        foreach (var (speaker, frames) in incoming)
        {
            if (frames.Count == 0)
                continue;

            // Before Start there is no callback and nothing is sent. The frames are still returned
            // at ClearIncoming.
            var listeners = collectListeners?.Invoke(speaker);
            if (listeners == null)
                continue;

            foreach (var listenerId in listeners)
            {
                if (listenerId == speaker || !playerToPeer.ContainsKey(listenerId))
                    continue;

                if (!outgoing.TryGetValue(listenerId, out var batch))
                {
                    batch = new List<(uint, PooledFrame)>(6);
                    outgoing[listenerId] = batch;
                }

                // A listener short of line drops the tail rather than queueing stale voice.
                foreach (var frame in frames)
                {
                    // The cap of 6 counts all speakers together, so speakers enumerated first fill
                    // a batch first. It also keeps the count within one byte.
                    if (batch.Count >= 6)
                        break;

                    batch.Add((speaker, frame));
                }
            }
        }

        foreach (var (playerId, batch) in outgoing)
        {
            if (batch.Count == 0 || !playerToPeer.TryGetValue(playerId, out var peer))
                continue;

            writer.Reset();
            // Layout: type 3, frame count, then per frame speaker (4 bytes), seq (2), length (2),
            // payload. Six 160-byte frames make 2 + 6 × 168 = 1010 bytes.
            writer.Put((byte)3);
            writer.Put((byte)batch.Count);

            foreach (var (speakerId, frame) in batch)
            {
                writer.Put(speakerId);
                writer.Put(frame.Seq);
                writer.Put((ushort)frame.Length);
                writer.Put(frame.Buffer, 0, frame.Length);
            }

            // Sequenced: a lost or late datagram is dropped, the next already follows.
            peer.Send(writer, DeliveryMethod.Sequenced);
        }

        // The buffers are returned only after every batch is written, because outgoing shares them
        // with incoming.
        ClearIncoming();
        foreach (var batch in outgoing.Values)
            batch.Clear();
        outgoing.Clear();
    }

    private void OnNetworkReceive(LiteNetLib.NetPeer peer, NetPacketReader reader, byte channel,
        LiteNetLib.DeliveryMethod deliveryMethod)
    {
        try
        {
            if (reader.AvailableBytes < 1)
                return;

            // Types not handled below fall through the switch and are dropped.
            var type = (VoicePacketType)reader.GetByte();

            switch (type)
            {
                case VoicePacketType.Hello:
                    HandleHello(peer, reader);
                    break;
                case VoicePacketType.Frame:
                    HandleFrame(peer, reader);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception is only traced, so one bad datagram never escapes PollEvents.
            Logger.Trace(nameof(VoiceServer), $"Receive error: {ex.Message}");
        }
    }

    private void HandleFrame(LiteNetLib.NetPeer peer, NetPacketReader reader)
    {
        if (!peerToPlayer.TryGetValue(peer, out var playerId))
            return;

        // 4 bytes hold the seq and length header.
        if (reader.AvailableBytes < 4)
            return;

        var seq = reader.GetUShort();
        var length = reader.GetUShort();

        // The payload must be 1..160 bytes and fully present, checked before anything is rented.
        if (length == 0 || length > 160 || reader.AvailableBytes < length)
            return;

        // Rent may return a longer array. Length keeps the real size, and only that many bytes are
        // sent.
        var buffer = ArrayPool<byte>.Shared.Rent(length);
        reader.GetBytes(buffer, length);

        if (!incoming.TryGetValue(playerId, out var frames))
        {
            frames = new List<PooledFrame>(2);
            incoming[playerId] = frames;
        }

        frames.Add(new PooledFrame(buffer, length, seq));
    }

    private void HandleHello(LiteNetLib.NetPeer peer, NetPacketReader reader)
    {
        uint playerId = 0;
        VoiceTokenResult result;

        // A Hello must carry exactly 16 token bytes after the type byte.
        if (reader.AvailableBytes != 16)
        {
            result = VoiceTokenResult.Malformed;
        }
        else
        {
            var token = new byte[16];
            reader.GetBytes(token, token.Length);

            result = tokens.TryRedeem(token, peer.Address, out playerId);
        }

        // A refusal is logged at debug level only: a probe must not cost log I/O.
        if (result != VoiceTokenResult.Ok)
        {
            Logger.Debug(nameof(VoiceServer),
                $"Voice Hello refused V{(int)result} from {peer.Address}:{peer.Port}");
            return;
        }

        Associate(peer, playerId);
    }

    private void Associate(LiteNetLib.NetPeer peer, uint playerId)
    {
        // A player reconnecting re-associates from a new port: the old peer goes.
        if (playerToPeer.TryGetValue(playerId, out var previous) && previous != peer)
            peerToPlayer.Remove(previous);

        peerToPlayer[peer] = playerId;
        playerToPeer[playerId] = peer;

        Logger.Debug(nameof(VoiceServer),
            $"Voice peer {peer.Address}:{peer.Port} associated with player {playerId}");
    }

    private void RemovePeer(LiteNetLib.NetPeer peer)
    {
        // The player's entry is dropped only if it still points at this peer. An old peer's
        // timeout then cannot undo a re-association.
        if (peerToPlayer.Remove(peer, out var playerId) &&
            playerToPeer.TryGetValue(playerId, out var current) && current == peer)
        {
            playerToPeer.Remove(playerId);
        }
    }

    private void ClearIncoming()
    {
        // The in-flight frames go back to the pool.
        foreach (var (_, frames) in incoming)
        foreach (var frame in frames)
            ArrayPool<byte>.Shared.Return(frame.Buffer);

        incoming.Clear();
    }

    /// <summary>
    /// Buffer may be longer than Length. Only the first Length bytes are payload.
    /// </summary>
    private readonly struct PooledFrame
    {
        public readonly byte[] Buffer;
        public readonly int Length;
        public readonly ushort Seq;

        public PooledFrame(byte[] buffer, int length, ushort seq)
        {
            Buffer = buffer;
            Length = length;
            Seq = seq;
        }
    }
}
