using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network
{
    /// Server-browser info responder. A request starts with "MELDEDOR?" followed by an 8-byte
    /// client nonce; the 23-byte reply is "MELDEDOR!", the echoed nonce, then current players,
    /// max players and the protocol version, each a little-endian u16.
    /// The same data is also served as JSON over HTTP (GET /info).
    public sealed class ServerInfo
    {
        public const int NonceBytes = 8;
        public const int ReplyBytes = 23;     // length of the reply above
        public const int RequestMin = 17;     // "MELDEDOR?" and the nonce

        private static readonly byte[] Ask = "MELDEDOR?"u8.ToArray();
        private static readonly byte[] Answer = "MELDEDOR!"u8.ToArray();

        private readonly Func<int> players;

        public ServerInfo(string name, int maxPlayers, string gamemode,
                          Func<int> players, RateLimit? limit = null, string language = "en")
        {
            Name = name;
            MaxPlayers = maxPlayers;
            Gamemode = gamemode;
            Language = language;
            this.players = players;
            Limit = limit ?? new RateLimit();
        }

        public string Name { get; }
        public int MaxPlayers { get; }
        public string Gamemode { get; }
        public string Language { get; }
        public RateLimit Limit { get; }
        public int Players => players();

        /// <remarks>Pure, no I/O: request validation, rate limit, encoding.</remarks>
        public bool TryReply(ReadOnlySpan<byte> request, IPAddress from, long nowMs, Span<byte> reply)
        {
            if (request.Length < RequestMin || !request[..Ask.Length].SequenceEqual(Ask) || reply.Length < ReplyBytes
                || !Limit.Allow(from, nowMs)) return false;
            Answer.CopyTo(reply);
            // Echo the client's nonce so it can match the reply to its own request.
            request.Slice(Ask.Length, NonceBytes).CopyTo(reply[Answer.Length..]);
            int o = Answer.Length + NonceBytes;
            BinaryPrimitives.WriteUInt16LittleEndian(reply[o..], Clamp16(Players));
            BinaryPrimitives.WriteUInt16LittleEndian(reply[(o + 2)..], Clamp16(MaxPlayers));
            BinaryPrimitives.WriteUInt16LittleEndian(reply[(o + 4)..], Protocol.Version);
            return true;
        }

        public string Json()
            => JsonConvert.SerializeObject(new { name = Name, players = Players, maxPlayers = MaxPlayers, protocol = Protocol.Version, gamemode = Gamemode, language = Language });

        /// Answers one HTTP request: `GET /info` gets the JSON, anything else a 404.
        /// Returns null while the request line is not complete yet.
        public byte[]? HttpAnswer(ReadOnlySpan<byte> head)
        {
            int eol = head.IndexOf("\r\n"u8);
            if (eol < 0) return null;                        // < 1 line read yet — wait for more
            var line = Encoding.ASCII.GetString(head[..eol]);
            bool ok = line.StartsWith("GET /info ", StringComparison.Ordinal) || line == "GET /info";
            string body = ok ? Json() : "{\"error\":\"not found\"}";
            return HttpResponse(ok ? 200 : 404, ok ? "OK" : "Not Found", body);
        }

        /// A complete HTTP/1.0 JSON response. `Connection: close` ⇒ the client knows the body ends at EOF.
        public static byte[] HttpResponse(int status, string reason, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var head = Encoding.ASCII.GetBytes($"HTTP/1.0 {status} {reason}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            var o = new byte[head.Length + body.Length];
            Span<byte> q = o;
            new ReadOnlySpan<byte>(head).CopyTo(q); q = q[head.Length..];
            new ReadOnlySpan<byte>(body).CopyTo(q);
            return o;
        }

        private static ushort Clamp16(int n) => (ushort)Math.Clamp(n, 0, ushort.MaxValue);
    }

    /// A small token bucket per source address.
    public sealed class RateLimit
    {
        public double PerSecond { get; init; } = 4;
        public double Burst { get; init; } = 8;
        // Loopback and shared addresses get this higher rate.
        public double LoopbackPerSecond { get; init; } = 100;
        public HashSet<IPAddress> Shared { get; init; } = new();

        private readonly Dictionary<IPAddress, (double tokens, long stampMs)> buckets = new();
        private readonly object @lock = new();
        private const int MaxEntries = 8192;

        public int Count { get { lock (@lock) return buckets.Count; } }

        public bool Allow(IPAddress from, long nowMs)
        {
            bool trusted = IPAddress.IsLoopback(from) || Shared.Contains(from);
            double r = trusted ? LoopbackPerSecond : PerSecond, cap = trusted ? Math.Max(Burst, LoopbackPerSecond * 2) : Burst;
            lock (@lock)
            {
                if (buckets.Count >= MaxEntries && !buckets.ContainsKey(from))
                {
                    Prune(nowMs);
                    if (buckets.Count >= MaxEntries) return false;
                }
                if (!buckets.TryGetValue(from, out var b)) b = (cap, nowMs);
                double t = Math.Min(cap, b.tokens + Math.Max(0, nowMs - b.stampMs) * r / 1000.0);
                bool ok = t >= 1;
                buckets[from] = (ok ? t - 1 : t, nowMs);
                return ok;
            }
        }

        public void Refund(IPAddress from)
        {
            lock (@lock) if (buckets.TryGetValue(from, out var b))
                buckets[from] = (Math.Min((IPAddress.IsLoopback(from) || Shared.Contains(from)) ? Math.Max(Burst, LoopbackPerSecond * 2) : Burst, b.tokens + 1), b.stampMs);
        }

        private void Prune(long nowMs)
        {
            foreach (var ip in buckets.Where(kv => nowMs - kv.Value.stampMs > 10_000).Select(kv => kv.Key).ToList())
                buckets.Remove(ip);
        }
    }
}
