using System;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Net;
using MeldeDor.Client.Sync;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client;

//A scriptable movement driver standing in for a player: it holds the same ServerLink a real client
//holds and sends the same PlayerState packets through it, so the server streams and relays it to
//real clients exactly as the player it simulates. It retries on its own, so a server restarted
//underneath it is simply rejoined. It moves along one of a few shapes anchored near the real player.
internal sealed class Bot : IDisposable
{
    private readonly ServerLink _link = new("bot");
    private readonly Backoff _backoff = new();
    private string _host = "127.0.0.1";
    private int _port;

    private readonly string _shape;
    private readonly float _size;
    private readonly float _speed;
    private readonly ulong _startMs;
    private GxVec3? _origin;
    private ulong _lastMs;
    private ulong _walkStartMs;

    public uint PlayerId => _link.PlayerId;
    public bool Ready => _link.Ready;
    public GxVec3? Origin => _origin;

    public Bot(string shape, float size, float speed, GxVec3? at, ulong nowMs)
    {
        _shape = shape;
        _size = size;
        _speed = speed;
        _origin = at;
        _startMs = nowMs;
        _link.Welcomed += _ => _backoff.Connected();
        // Whether the loss was a kick is passed to the backoff together with the time of the loss.
        _link.Lost += (_, kicked) => _backoff.Lost(ExecutorLink.NowMs(), kicked);
    }

    public void Connect(string host, int port)
    {
        _host = host;
        _port = port;
        _link.Connect(host, port);
    }

    public void Update(ulong nowMs, GxWorld? world)
    {
        _link.Poll();

        // Retries are paced by the backoff rather than reissued on every tick.
        if (_backoff.Due(nowMs))
        {
            _link.Connect(_host, _port);
        }

        // The origin is anchored only once, from the first world with a frame; a world at Frame 0
        // is not used.
        if (_origin is null && world is { Frame: > 0 } w)
        {
            //Anchor a stride ahead of the real player along their heading
            const float Stride = 4f;
            float h = w.Player.Heading;
            // Forward is (-sin h, cos h). Heading 0 puts the origin 4 units along +Y, and heading
            // π/2 puts it 4 units along -X.
            _origin = new GxVec3(w.Player.Position.X - MathF.Sin(h) * Stride, w.Player.Position.Y + MathF.Cos(h) * Stride, w.Player.Position.Z);
        }

        // At most one packet goes out every 50 ms, and none until the link is ready and an origin
        // exists.
        if (!_link.Ready || _origin is not { } o || nowMs - _lastMs < 50)
        {
            return;
        }
        // The shape's clock starts at the first send, so each walk begins at the shape's start
        // point.
        if (_walkStartMs == 0)
        {
            _walkStartMs = nowMs;
        }

        _lastMs = nowMs;
        var (dx, dy, heading, moving) = Shape(_shape, (float)(nowMs - _walkStartMs) / 1000f, _speed, _size);
        var xy = new GxVec3(o.X + dx, o.Y + dy, o.Z);

        // SentAtMs counts from construction plus 1, so a send in the first millisecond is still
        // nonzero. The uint cast wraps after about 49.7 days.
        _link.Send(new PlayerStatePacket
        {
            Position = Axes.ToWire(xy),
            Rotation = Axes.WireRotation(heading),
            InputMagnitude = moving ? 1f : 0f,
            InputVertical = moving ? 1 : 0,
            Flags = PlayerFlags.IsGrounded,
            SentAtMs = (uint)(nowMs - _startMs + 1)
        });
    }

    //(dx, dy, heading, moving) on the walk plane. Kept as a pure function of the
    //elapsed time so the shape itself is testable without a session or a clock
    internal static (float Dx, float Dy, float Heading, bool Moving) Shape(string shape, float t, float speed, float size)
    {
        switch (shape)
        {
            case "square":
                {
                    // Each side takes size/speed seconds, then there is a 2 s stop at the corner.
                    // With size 4 and speed 2 the period is 4 s, and at t=5 the bot is on side 1
                    // at (4, 2).
                    float leg = size / speed;
                    float period = leg + 2f;
                    int corner = (int)(t / period) % 4;
                    float into = t % period;
                    var pts = new[] { (0f, 0f), (size, 0f), (size, size), (0f, size) };
                    var (x0, y0) = pts[corner];
                    var (x1, y1) = pts[(corner + 1) % 4];
                    // This is the unit direction of the current side, so size and speed must be
                    // nonzero.
                    float ux = (x1 - x0) / size, uy = (y1 - y0) / size;
                    // Heading 0 faces +Y and grows counterclockwise, the same convention the
                    // anchor uses.
                    float heading = MathF.Atan2(-ux, uy);
                    // While stopped it stays at the corner it reached and keeps that side's
                    // heading.
                    return into < leg ? (x0 + ux * speed * into, y0 + uy * speed * into, heading, true) : (x1, y1, heading, false);
                }
            case "line":
                {
                    // Going out along +Y and back takes 2·size/speed. With size 4 and speed 2 the
                    // round trip is 4 s, and at t=3 the bot is at dy 2 heading π.
                    float leg = 2f * size / speed;
                    float into = t % leg;
                    bool outbound = into < leg / 2f;
                    return (0f, outbound ? speed * into : 2f * size - speed * into, outbound ? 0f : MathF.PI, true);
                }
            default:
                {
                    // This is a circle of radius size through the origin, centred at (0, size).
                    // One lap takes 2π·size/speed seconds, and the heading follows the velocity.
                    float a = speed / size * t;
                    return (size * MathF.Sin(a), size * (1f - MathF.Cos(a)), MathF.Atan2(-speed * MathF.Cos(a), speed * MathF.Sin(a)), true);
                }
        }
    }

    public void Dispose() => _link.Dispose();
}
