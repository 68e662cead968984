using System.Net.Sockets;
using System.Reflection;
using LiteNetLib;
using LiteNetLib.Layers;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network;

/// <summary>
/// Each shard owns its own NetManager and listener bound to its own UDP port.
/// </summary>
public class NetworkShard
{
    public int Index { get; }
    public int Port { get; private set; }
    public EventBasedNetListener Listener { get; }
    public NetManager NetManager { get; }
    public int PlayerCount { get; set; }

    public NetworkShard(int index)
    {
        Index = index;
        Listener = new EventBasedNetListener();
        // AutoRecycle returns packet readers after the handler runs, so handlers must not keep a
        // reader. A peer silent for 35000 ms (35 s) is disconnected.
        NetManager = new NetManager(Listener)
        {
            AutoRecycle = true,
            UpdateTime = 15,
            DisconnectTimeout = 35000,
            EnableStatistics = true
        };
    }

    public void Start(int port)
    {
        // SO_REUSEADDR + UDP reset suppression (WSAEFAULT fix) via shared helper.
        if (!Bind.Start(NetManager, port))
            throw new Exception($"NetworkShard {Index}: failed to bind UDP port {port}");

        // The port is read back from NetManager, so callers see the port that was actually bound.
        Port = NetManager.LocalPort;
        ExpandSocketBuffers();
        Logger.Info("NetworkShard", $"Shard {Index} listening on port {Port}");
    }

    // LiteNetLib creates its UDP sockets with default buffers, too small for a busy
    // multiplayer server. The sockets are private fields of NetManager, so they are
    // reached by reflection after Bind and enlarged once. If a field is missing the
    // socket is left as it is; if enlarging fails, a warning is logged.
    private void ExpandSocketBuffers()
    {
        // The target is 32 MiB (33,554,432 bytes). The OS may grant less, so the log shows the
        // values actually applied.
        const int target = 32 * 1024 * 1024;
        foreach (string fieldName in new[] { "_udpSocketv4", "_udpSocketv6" })
        {
            try
            {
                Socket? socket = typeof(NetManager)
                    .GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(NetManager) as Socket;
                // A null socket, such as one not created for that address family, is skipped
                // silently.
                if (socket != null)
                {
                    socket.SendBufferSize = target;
                    socket.ReceiveBufferSize = target;
                    Logger.Info("NetworkShard",
                        $"Shard {Index} {fieldName}: sndbuf={socket.SendBufferSize / 1024}KB rcvbuf={socket.ReceiveBufferSize / 1024}KB");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("NetworkShard", $"Shard {Index}: failed to expand {fieldName} buffers ({ex.Message}) — staying at LiteNetLib's 1MB default");
            }
        }
    }

    public void Update()
    {
        // Listener events are raised on the thread that calls Update.
        NetManager.PollEvents();
    }

    public void Stop()
    {
        NetManager.Stop();
    }
}
