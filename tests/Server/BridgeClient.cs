using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Tests.Server;

/// <summary>The scripts' side of NodeBridge: a WebSocket client speaking the binary TLVs to the started server.
/// Every wait is bounded (10 s).</summary>
internal sealed class BridgeClient : IDisposable
{
    private readonly ClientWebSocket ws = new();
    private readonly List<byte[]> heard = new();
    private uint nextId;

    public static async Task<BridgeClient> Connect(ServerProcess server)
    {
        var bridge = new BridgeClient();
        await bridge.ws.ConnectAsync(new Uri($"ws://127.0.0.1:{server.BridgePort}"), default);
        return bridge;
    }

    /// <summary>The first frame of the type that matches, heard now or before (events and replies interleave).</summary>
    private async Task<JToken> Next(byte type, Func<BinaryReader, JToken?> match)
    {
        var buffer = new byte[65536];
        using var cts = new CancellationTokenSource(10000);
        for (int i = 0; ; i++)
        {
            if (i == heard.Count) heard.Add(buffer[..(await ws.ReceiveAsync(buffer, cts.Token)).Count]);
            var reader = new BinaryReader(new MemoryStream(heard[i]));
            if (reader.ReadByte() == type && match(reader) is { } found) return found;
        }
    }

    private static JToken? Named(BinaryReader r, string name)
    {
        var n = Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
        var json = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        return n == name ? JToken.Parse(json) : null;
    }

    /// <summary>The first event of that name (whose data matches), heard now or before.</summary>
    public Task<JToken> Event(string name, Func<JToken, bool>? match = null) =>
        Next(0x81, r => Named(r, name) is { } data && (match == null || match(data)) ? data : null);

    /// <summary>Every event of that name heard so far.</summary>
    public List<JToken> Heard(string name) =>
        heard.Select(f => new BinaryReader(new MemoryStream(f))).Where(r => r.ReadByte() == 0x81)
            .Select(r => Named(r, name)).OfType<JToken>().ToList();

    /// <summary>An RPC_REQUEST and its reply: status 0 with JSON, or 1 with the error text.</summary>
    public async Task<(int Status, string Text)> Request(string method, string args)
    {
        var id = ++nextId;
        var m = Encoding.UTF8.GetBytes(method);
        var a = Encoding.UTF8.GetBytes(args);
        var tlv = new byte[1 + 4 + 1 + m.Length + 2 + a.Length];
        tlv[0] = 0x04;
        BinaryPrimitives.WriteUInt32LittleEndian(tlv.AsSpan(1), id);
        tlv[5] = (byte)m.Length;
        m.CopyTo(tlv, 6);
        BinaryPrimitives.WriteUInt16LittleEndian(tlv.AsSpan(6 + m.Length), (ushort)a.Length);
        a.CopyTo(tlv, 8 + m.Length);
        await ws.SendAsync(tlv, WebSocketMessageType.Binary, true, default);
        var reply = await Next(0x84, r => r.ReadUInt32() == id
            ? new JArray(r.ReadByte(), Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()))) : null);
        return ((int)reply[0]!, (string)reply[1]!);
    }

    /// <summary>A request that must succeed; its JSON result.</summary>
    public async Task<JToken> Call(string method, string args)
    {
        var (status, text) = await Request(method, args);
        Assert.True(status == 0, text);
        return JToken.Parse(text);
    }

    public void Dispose() => ws.Dispose();
}
