using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Tests.Server;

/// <summary>A LiteNetLib client on loopback, as the game client talks to a shard or the voice socket.
/// Every wait is bounded (10 s).</summary>
internal sealed class ShardClient : IDisposable
{
    private readonly EventBasedNetListener listener = new();
    private readonly NetManager net;
    private readonly List<byte[]> received = new();
    private byte[]? unconnected;
    private bool closed;

    public ShardClient()
    {
        net = new NetManager(listener) { UnconnectedMessagesEnabled = true, DisconnectTimeout = 5000 };
        listener.NetworkReceiveEvent += (_, reader, _, _) => received.Add(reader.GetRemainingBytes());
        listener.NetworkReceiveUnconnectedEvent += (_, reader, _) => unconnected = reader.GetRemainingBytes();
        listener.PeerDisconnectedEvent += (_, _) => closed = true;
        net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
    }

    /// <summary>Connects with the strings as connection data; the peer, or null when refused.</summary>
    public async Task<NetPeer?> Open(int port, params string[] data)
    {
        var writer = new NetDataWriter();
        foreach (var s in data) writer.Put(s);
        var peer = net.Connect("127.0.0.1", port, writer);
        await Until(() => peer.ConnectionState == ConnectionState.Connected || closed);
        return peer.ConnectionState == ConnectionState.Connected ? peer : null;
    }

    /// <summary>The first packet received, or null.</summary>
    public async Task<byte[]?> Receive()
    {
        await Until(() => received.Count > 0);
        return received.FirstOrDefault();
    }

    /// <summary>Sends an unconnected message and waits for the unconnected reply.</summary>
    public async Task<byte[]?> Ask(int port, byte[] query)
    {
        net.SendUnconnectedMessage(query, new IPEndPoint(IPAddress.Loopback, port));
        await Until(() => unconnected != null);
        return unconnected;
    }

    private async Task Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < deadline)
        {
            net.PollEvents();
            await Task.Delay(10);
        }
    }

    public void Dispose() => net.Stop();
}
