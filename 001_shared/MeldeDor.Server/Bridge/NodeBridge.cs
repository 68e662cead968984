/*
 * Runs a loopback-only WebSocket endpoint for one Node.js client and carries binary TLV records in
 * both directions between that client and the game server. An accept loop takes one client and
 * answers its HTTP upgrade. It then starts a read loop that cuts the byte stream into WebSocket
 * frames and queues each binary payload. Update, called from outside, drains that queue on the
 * caller's thread: it parses the TLV records, forwards player events to the GameServer and runs
 * registered handlers. It then writes the queued outgoing records, which are RPC responses and
 * events, as binary frames. The two ConcurrentQueues are the only hand-off between the socket
 * loops and the caller of Update.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Math = System.Math;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Bridge;

public class NodeBridge
{
    // Binary TLV message types
    private const byte TLV_PLAYER_CALL       = 0x01;
    private const byte TLV_PLAYER_CALL_MULTI = 0x02;
    private const byte TLV_RPC_CALL          = 0x03;
    private const byte TLV_RPC_REQUEST       = 0x04;
    /// <summary>
    /// 0x81 and 0x84 are only ever written by this class, and the four lower types are only ever
    /// read by ProcessBinaryMessage.
    /// </summary>
    private const byte TLV_EVENT             = 0x81;
    private const byte TLV_RPC_RESPONSE      = 0x84;

    private TcpListener?           listener;
    private TcpClient?             client;
    private NetworkStream?         stream;
    /// <summary>
    /// SendResponse and EmitEvent fill this from any thread, and only Update empties it. So after
    /// the handshake, every socket write happens on the thread that calls Update.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> outgoingMessages = new();
    /// <summary>
    /// The socket read loop fills this with one complete binary WebSocket payload per entry, and
    /// Update parses them.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> incomingBinaryMessages = new();
    private CancellationTokenSource? cts;
    /// <summary>
    /// Keyed by method name. RegisterHandler overwrites an existing entry, so the last registration
    /// for a name wins. The return value is used only for RPC requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<JObject, object?>> handlers = new();
    private GameServer? gameServer;

    /// <summary>
    /// The constructor sets this, so it points at the most recently created bridge.
    /// </summary>
    public static NodeBridge? Instance { get; private set; }
    public bool IsConnected => connected;
    public bool IsListening => listening;
    /// <summary>
    /// Reads the bound port back from the listener, which matters when Start was given port 0 and
    /// the OS chose the port. The value is 0 before Start.
    /// </summary>
    public int LocalPort => listener != null ? ((IPEndPoint)listener.LocalEndpoint).Port : 0;

    /// <summary>
    /// Set only after a successful handshake. Stop, a zero-byte read, a close frame, a receive
    /// error or a send error clears it. It gates both the acceptance of a second client and the
    /// writing of frames.
    /// </summary>
    private bool connected;
    private bool listening;

    public NodeBridge() => Instance = this;

    public void SetGameServer(GameServer server) => gameServer = server;

    public void Start(int port)
    {
        cts = new CancellationTokenSource();
        try
        {
            // Bound to loopback, so only processes on this machine can connect. A failure here,
            // such as a port already in use, is logged and leaves listening false, and no
            // exception reaches the caller.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listening = true;
            Logger.Info("NodeBridge", $"WebSocket server started on ws://127.0.0.1:{port}");
            // The task is discarded, so the accept loop runs on its own and reports problems only
            // through the log.
            _ = AcceptConnectionsAsync();
        }
        catch (Exception ex)
        {
            Logger.Error("NodeBridge", "Failed to start server", ex);
        }
    }

    public void Stop()
    {
        // Cancelling first makes the exception filters in the loops stop logging the errors that
        // closing the stream and listener below will raise.
        cts?.Cancel();
        connected = false;
        stream?.Close();
        client?.Close();
        listener?.Stop();
        Logger.Info("NodeBridge", "Server stopped");
    }

    public void Update()
    {
        // Process incoming TLV messages from the read thread
        while (incomingBinaryMessages.TryDequeue(out var data))
            ProcessBinaryMessage(data);

        // While no client is connected, outgoing records stay queued. They are sent in queue order
        // once a client is connected.
        if (connected && stream != null)
        {
            while (outgoingMessages.TryDequeue(out var payload))
                SendBinaryWebSocketFrame(payload);
        }
    }

    private async Task AcceptConnectionsAsync()
    {
        // The try block is the loop body, so a failed accept is logged and the loop goes on to
        // wait for the next client.
        while (cts != null && !cts.Token.IsCancellationRequested)
            try
            {
                var accepted = await listener!.AcceptTcpClientAsync();
                if (connected) { accepted.Close(); continue; }   // one scripts host at a time: its loop owns the stream
                client = accepted;
                stream = client.GetStream();
                Logger.Debug("NodeBridge", "Client connected, performing handshake...");

                // The handshake completes before connected is set, and the loop does not accept
                // another client until the handshake finishes.
                if (await PerformHandshake())
                {
                    connected = true;
                    Logger.Info("NodeBridge", "Node.js client connected!");
                    // This is queued like every other event, so it reaches the client on the next
                    // Update call.
                    EmitEvent("bridgeConnected", new { timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    // The read loop starts only after connected is true, because its while
                    // condition checks that flag.
                    _ = ReceiveMessagesAsync();
                }
                else client.Close();
            }
            catch (Exception ex) when (cts != null && !cts.Token.IsCancellationRequested)
            {
                Logger.Error("NodeBridge", "Accept error", ex);
            }
    }

    private async Task<bool> PerformHandshake()
    {
        try
        {
            // Only one read is made, so the whole upgrade request has to arrive within this first
            // read of up to 4096 bytes.
            var buffer = new byte[4096];
            var received = await stream!.ReadAsync(buffer, 0, buffer.Length);
            var request = Encoding.UTF8.GetString(buffer, 0, received);

            // Matches lazily up to the first CRLF after the header name, and the header name is
            // matched case-sensitively as written.
            var match = Regex.Match(request, @"Sec-WebSocket-Key:\s*(.+?)\r\n");
            if (!match.Success)
            {
                Logger.Warning("NodeBridge", "No Sec-WebSocket-Key found");
                return false;
            }

            var key = match.Groups[1].Value.Trim();
            var acceptKey = ComputeAcceptKey(key);
            // A minimal 101 reply. The blank line at the end closes the HTTP header block, and
            // after it both sides exchange WebSocket frames.
            var response = "HTTP/1.1 101 Switching Protocols\r\n" +
                          "Upgrade: websocket\r\n" +
                          "Connection: Upgrade\r\n" +
                          $"Sec-WebSocket-Accept: {acceptKey}\r\n\r\n";
            var responseData = Encoding.UTF8.GetBytes(response);
            await stream.WriteAsync(responseData, 0, responseData.Length);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("NodeBridge", "Handshake failed", ex);
            return false;
        }
    }
    /// <summary>
    /// Applies the WebSocket accept rule: append the fixed GUID from the WebSocket standard to the
    /// client key, hash with SHA-1, then Base64-encode. The client checks this value to confirm the
    /// upgrade.
    /// </summary>
    internal static string ComputeAcceptKey(string key)
    {
        const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        var combined = key + WebSocketGuid;
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(combined));
        return Convert.ToBase64String(hash);
    }
    private async Task ReceiveMessagesAsync()
    {
        // readBuffer receives raw socket bytes. accum holds bytes that do not yet form a whole
        // frame, because a frame can span several reads and one read can hold several frames.
        var readBuffer = new byte[65536];
        byte[] accum = new byte[262144];
        int accumLen = 0;
        // Captured so that the close at the end applies to the socket this loop read from, even if
        // the client field has been reassigned by then.
        var connection = client!;

        while (connected && cts != null && !cts.Token.IsCancellationRequested)
            try
            {
                var received = await stream!.ReadAsync(readBuffer, 0, readBuffer.Length);
                if (received == 0)
                {
                    Logger.Info("NodeBridge", "Client disconnected");
                    connected = false;
                    break;
                }
                // Ensure accumulator capacity
                if (accumLen + received > accum.Length)
                {
                    // The buffer grows to at least double its size. For example, a 262144-byte
                    // buffer holding 250000 bytes plus a 65536-byte read needs 315536 bytes, so
                    // the new size is max(524288, 315536) = 524288.
                    var newBuf = new byte[Math.Max(accum.Length * 2, accumLen + received)];
                    Buffer.BlockCopy(accum, 0, newBuf, 0, accumLen);
                    accum = newBuf;
                }
                Buffer.BlockCopy(readBuffer, 0, accum, accumLen, received);
                accumLen += received;

                // Parse all complete WebSocket frames in the accumulator
                int consumed = 0;
                while (consumed < accumLen)
                {
                    // Returns 0 when the remaining bytes do not yet hold a whole frame. Otherwise
                    // it returns the frame's length, which advances consumed.
                    int frameLen = TryDecodeWebSocketFrame(accum, consumed, accumLen - consumed,
                        out string? textMessage, out byte[]? binaryPayload, out bool isClose);
                    if (frameLen == 0) break; // incomplete frame, wait for more data

                    // A close frame ends the loop at once, and any frames after it in the buffer
                    // are not processed.
                    if (isClose)
                    {
                        connected = false;
                        break;
                    }
                    if (binaryPayload != null)
                        incomingBinaryMessages.Enqueue(binaryPayload);
                    // text messages are ignored

                    consumed += frameLen;
                }
                // Moves the unparsed tail to the start. With accumLen 100 and consumed 80, the 20
                // leftover bytes are copied to index 0 and accumLen becomes 20.
                if (consumed > 0)
                {
                    accumLen -= consumed;
                    if (accumLen > 0)
                        Buffer.BlockCopy(accum, consumed, accum, 0, accumLen);
                }
            }
            catch (Exception ex) when (cts != null && !cts.Token.IsCancellationRequested)
            {
                Logger.Error("NodeBridge", "Receive error", ex);
                connected = false;
                break;
            }
        // Runs after the loop ends through its condition or through a break.
        connection.Close();
    }

    /// <summary>
    /// Decodes one WebSocket frame from buffer starting at offset.
    /// Returns bytes consumed (0 if incomplete). Sets textMessage/binaryPayload/isClose.
    /// </summary>
    internal static int TryDecodeWebSocketFrame(byte[] buffer, int offset, int available,
        out string? textMessage, out byte[]? binaryPayload, out bool isClose)
    {
        textMessage = null;
        binaryPayload = null;
        isClose = false;
        // Fewer than two bytes cannot hold even the base header.
        if (available < 2) return 0;

        // Only the low four opcode bits are used, and the FIN and reserved bits are not checked.
        var opcode = buffer[offset] & 0x0F;
        var masked = (buffer[offset + 1] & 0x80) != 0;
        // A value of 126 means a 16-bit big-endian length follows, and 127 means a 64-bit one
        // follows. Smaller values are the length itself.
        long payloadLen = buffer[offset + 1] & 0x7F;
        int headerLen = 2;

        if (payloadLen == 126)
        {
            if (available < 4) return 0;
            payloadLen = (buffer[offset + 2] << 8) | buffer[offset + 3];
            headerLen = 4;
        }
        else if (payloadLen == 127)
        {
            if (available < 10) return 0;
            payloadLen = 0;
            for (int k = 0; k < 8; k++) payloadLen = (payloadLen << 8) | buffer[offset + 2 + k];
            headerLen = 10;
        }

        // Client frames carry a 4-byte mask key after the length bytes. Example: a masked frame
        // with second byte 0xFE and next bytes 0x01 0x2C has a payload of 300 bytes and a header
        // of 2+2+4 = 8 bytes, so the frame is 308 bytes long.
        if (masked) headerLen += 4;
        var frameLen = headerLen + (int)payloadLen;
        // Returning 0 here leaves the bytes in the caller's accumulator until the rest of the
        // frame arrives.
        if (available < frameLen) return 0;

        // A close frame reports its full length so that it is consumed, but its payload is not
        // read.
        if (opcode == 0x8) { isClose = true; return frameLen; }
        if (opcode != 0x1 && opcode != 0x2) return frameLen; // ignore ping/pong/etc

        var payloadOffset = offset + headerLen;
        var payload = new byte[payloadLen];
        Buffer.BlockCopy(buffer, payloadOffset, payload, 0, (int)payloadLen);

        if (masked)
        {
            // The mask key is the last four header bytes, and payload byte i is XORed with key
            // byte i mod 4.
            var keyOffset = offset + headerLen - 4;
            for (var i = 0; i < payloadLen; i++)
                payload[i] ^= buffer[keyOffset + (i % 4)];
        }

        // Opcode 1 is a text frame and opcode 2 a binary frame. Only the binary payload is used by
        // the read loop.
        if (opcode == 0x1)
            textMessage = Encoding.UTF8.GetString(payload);
        else
            binaryPayload = payload;

        return frameLen;
    }

    /// <summary>
    /// Builds an unmasked binary frame with FIN set and writes it synchronously. Example: a
    /// 200-byte payload gets length marker 126 followed by bytes 0x00 0xC8, for 204 bytes in all.
    /// </summary>
    private void SendBinaryWebSocketFrame(byte[] payload)
    {
        if (!connected || stream == null) return;
        try
        {
            byte[] frame;
            if (payload.Length < 126)
            {
                frame = new byte[2 + payload.Length];
                frame[0] = 0x82; // FIN + binary opcode
                frame[1] = (byte)payload.Length;
                Array.Copy(payload, 0, frame, 2, payload.Length);
            }
            else if (payload.Length < 65536)
            {
                frame = new byte[4 + payload.Length];
                frame[0] = 0x82;
                frame[1] = 126;
                frame[2] = (byte)(payload.Length >> 8);
                frame[3] = (byte)(payload.Length & 0xFF);
                Array.Copy(payload, 0, frame, 4, payload.Length);
            }
            else
            {
                frame = new byte[10 + payload.Length];
                frame[0] = 0x82;
                frame[1] = 127;
                long len = payload.Length;
                for (var i = 7; i >= 0; i--)
                {
                    // Writes the length big-endian: i = 7 puts the highest byte at frame[2], and i
                    // = 0 puts the lowest at frame[9].
                    frame[2 + (7 - i)] = (byte)(len >> (i * 8));
                }
                Array.Copy(payload, 0, frame, 10, payload.Length);
            }
            stream.Write(frame, 0, frame.Length);
        }
        catch (Exception ex)
        {
            Logger.Error("NodeBridge", "Send error", ex);
            // A failed write marks the bridge disconnected. Update then stops sending, and the
            // rest of the queue stays where it is.
            connected = false;
        }
    }

    /// <summary>
    /// Handlers run on the thread that calls Update, because ProcessBinaryMessage runs only from
    /// there.
    /// </summary>
    public void RegisterHandler(string method, Func<JObject, object?> handler)
    {
        handlers[method] = handler;
        Logger.Trace("NodeBridge", $"Registered handler: {method}");
    }

    /// <summary>
    /// One WebSocket payload can carry several TLV records back to back, and they are parsed in
    /// order. Multi-byte integers are read with BitConverter, so they follow the machine's byte
    /// order. A truncated record ends parsing without any log, and the records after it in the same
    /// payload are dropped.
    /// </summary>
    private void ProcessBinaryMessage(byte[] data)
    {
        var offset = 0;
        while (offset < data.Length)
        {
            if (offset >= data.Length) break;
            var type = data[offset++];

            switch (type)
            {
                case TLV_PLAYER_CALL:
                    {
                        // Layout: type, 4-byte net id, 1-byte event name length, name, 2-byte
                        // payload length, payload. Example: event name "spawn" with a 10-byte
                        // payload gives 1+4+1+5+2+10 = 23 bytes.
                        if (offset + 4 + 1 > data.Length) return;
                        var netId = BitConverter.ToUInt32(data, offset); offset += 4;
                        var eventLen = data[offset++];
                        if (offset + eventLen + 2 > data.Length) return;
                        var eventName = Encoding.UTF8.GetString(data, offset, eventLen); offset += eventLen;
                        var payloadLen = BitConverter.ToUInt16(data, offset); offset += 2;
                        if (offset + payloadLen > data.Length) return;
                        // The payload is passed as an offset and length into the received buffer
                        // rather than copied out.
                        gameServer?.SendEventToPlayer(netId, eventName, data, offset, payloadLen);
                        offset += payloadLen;
                        break;
                    }

                case TLV_PLAYER_CALL_MULTI:
                    {
                        if (offset + 2 > data.Length) return;
                        var count = BitConverter.ToUInt16(data, offset); offset += 2;
                        int idsOffset = offset;
                        // Skips over count 4-byte net ids, which the GameServer reads from the
                        // buffer at idsOffset.
                        offset += count * 4;
                        if (offset + 1 > data.Length) return;
                        var eventLen = data[offset++];
                        if (offset + eventLen + 2 > data.Length) return;
                        var eventName = Encoding.UTF8.GetString(data, offset, eventLen); offset += eventLen;
                        var payloadLen = BitConverter.ToUInt16(data, offset); offset += 2;
                        if (offset + payloadLen > data.Length) return;
                        gameServer?.SendEventToPlayers(data, idsOffset, count, eventName, data, offset, payloadLen);
                        offset += payloadLen;
                        break;
                    }

                case TLV_RPC_CALL:
                    {
                        if (offset + 1 > data.Length) return;
                        var methodLen = data[offset++];
                        if (offset + methodLen + 2 > data.Length) return;
                        var method = Encoding.UTF8.GetString(data, offset, methodLen); offset += methodLen;
                        var argsLen = BitConverter.ToUInt16(data, offset); offset += 2;
                        if (offset + argsLen > data.Length) return;
                        // This is a one-way call: the handler's return value is dropped and
                        // nothing is sent back, even on error.
                        if (handlers.TryGetValue(method, out var handler))
                        {
                            try
                            {
                                var args = JObject.Parse(Encoding.UTF8.GetString(data, offset, argsLen));
                                handler(args);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("NodeBridge", $"Binary RPC error: {method}", ex);
                            }
                        }
                        else
                        {
                            Logger.Warning("NodeBridge", $"No handler for binary RPC: {method}");
                        }
                        // offset advances by argsLen whether or not a handler ran, so an unknown
                        // method does not stop parsing of later records.
                        offset += argsLen;
                        break;
                    }

                case TLV_RPC_REQUEST:
                    {
                        // Same layout as an RPC call, except that a 4-byte request id follows the
                        // type and is echoed in the response.
                        if (offset + 4 + 1 > data.Length) return;
                        var id = BitConverter.ToUInt32(data, offset); offset += 4;
                        var methodLen = data[offset++];
                        if (offset + methodLen + 2 > data.Length) return;
                        var method = Encoding.UTF8.GetString(data, offset, methodLen); offset += methodLen;
                        var argsLen = BitConverter.ToUInt16(data, offset); offset += 2;
                        if (offset + argsLen > data.Length) return;
                        if (handlers.TryGetValue(method, out var handler))
                        {
                            try
                            {
                                var args = JObject.Parse(Encoding.UTF8.GetString(data, offset, argsLen));
                                var result = handler(args);
                                // Each request id gets exactly one response, sent on success, on a
                                // handler exception or for an unknown method.
                                SendResponse(id, result, null);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("NodeBridge", $"RPC request error: {method}", ex);
                                SendResponse(id, null, ex.Message);
                            }
                        }
                        else
                        {
                            Logger.Warning("NodeBridge", $"No handler for RPC request: {method}");
                            SendResponse(id, null, $"Unknown method: {method}");
                        }
                        offset += argsLen;
                        break;
                    }

                default:
                    // An unknown record's length cannot be determined, so the rest of the payload
                    // is abandoned.
                    Logger.Error("NodeBridge", $"Unknown binary TLV type: 0x{type:X2} at offset {offset - 1}");
                    return;
            }
        }
    }

    /// <summary>
    /// Response layout: type 0x84, the id as 4 bytes little-endian, a status byte, a 2-byte
    /// little-endian length, then the payload. Status 0 carries the JSON-serialized result and
    /// status 1 the error text as UTF-8. Example: the error "Unknown method: x" is 17 bytes, giving
    /// a 25-byte record.
    /// </summary>
    private void SendResponse(uint id, object? result, string? error)
    {
        byte status;
        byte[] payload;
        if (error != null)
        {
            status = 1;
            payload = Encoding.UTF8.GetBytes(error);
        }
        else
        {
            status = 0;
            var json = JsonConvert.SerializeObject(result);
            payload = Encoding.UTF8.GetBytes(json);
        }

        var tlv = new byte[1 + 4 + 1 + 2 + payload.Length];
        int off = 0;
        tlv[off++] = TLV_RPC_RESPONSE;
        tlv[off++] = (byte)(id & 0xFF); tlv[off++] = (byte)((id >> 8) & 0xFF);
        tlv[off++] = (byte)((id >> 16) & 0xFF); tlv[off++] = (byte)((id >> 24) & 0xFF);
        tlv[off++] = status;
        tlv[off++] = (byte)(payload.Length & 0xFF); tlv[off++] = (byte)((payload.Length >> 8) & 0xFF);
        Buffer.BlockCopy(payload, 0, tlv, off, payload.Length);

        // Only queued here. Update sends it in the same call, after all incoming payloads have
        // been processed.
        outgoingMessages.Enqueue(tlv);
    }

    /// <summary>
    /// Event layout: type 0x81, 1-byte name length, UTF-8 name, 4-byte little-endian JSON length,
    /// then the JSON. Null data is serialized as the JSON text null. Any thread can call this,
    /// because the record is only queued.
    /// </summary>
    public void EmitEvent(string eventName, object? data = null)
    {
        var eventNameBytes = Encoding.UTF8.GetBytes(eventName);
        var jsonStr = JsonConvert.SerializeObject(data);
        var payloadBytes = Encoding.UTF8.GetBytes(jsonStr);

        var tlv = new byte[1 + 1 + eventNameBytes.Length + 4 + payloadBytes.Length];
        int off = 0;
        tlv[off++] = TLV_EVENT;
        tlv[off++] = (byte)eventNameBytes.Length;
        Buffer.BlockCopy(eventNameBytes, 0, tlv, off, eventNameBytes.Length);
        off += eventNameBytes.Length;
        tlv[off++] = (byte)(payloadBytes.Length & 0xFF);
        tlv[off++] = (byte)((payloadBytes.Length >> 8) & 0xFF);
        tlv[off++] = (byte)((payloadBytes.Length >> 16) & 0xFF);
        tlv[off++] = (byte)((payloadBytes.Length >> 24) & 0xFF);
        Buffer.BlockCopy(payloadBytes, 0, tlv, off, payloadBytes.Length);

        outgoingMessages.Enqueue(tlv);
    }
}
