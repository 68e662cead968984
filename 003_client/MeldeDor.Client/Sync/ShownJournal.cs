using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Sync;

// Appends one row per remote player to a journal every `EveryMs`. The row
// holds where the game showed the player when a reading is available, or
// otherwise where the buffered samples place them. It also holds the
// simulation's error (`err`) and the distance from the newest sample (`srv`).
//
// Dev-only: `FromEnvironment` needs both the environment switch and a dev
// machine.
internal sealed class ShownJournal : IDisposable
{
    public const string EnvName = "MELDEDOR_SHOWN_JOURNAL";

    public const ulong EveryMs = 50;

    public const int KeepSamples = 256;

    private readonly TextWriter _out;
    private readonly uint _bufferMs;
    private readonly Func<long> _unixMs;
    private ulong _lastTick;
    private ulong _lastFlush;
    private bool _any;
    private readonly Dictionary<uint, List<(ulong T, GxVec3 Pos)>> _samples = new();
    private readonly Dictionary<uint, long> _lastReal = new();

    public ShownJournal(TextWriter output, uint bufferMs, Func<long>? unixMs = null)
    {
        _out = output;
        _bufferMs = bufferMs;
        _unixMs = unixMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _out.WriteLine($"{{\"hdr\":\"shown\",\"bufferMs\":{bufferMs}}}");
    }

    /// The journal, or null: a dev machine and the switch are both required.
    public static ShownJournal? FromEnvironment(uint bufferMs, Action<string> log, string? lockDir = null)
        => FromSetting(Environment.GetEnvironmentVariable(EnvName), bufferMs, log, lockDir);

    public static ShownJournal? FromSetting(string? path, uint bufferMs, Action<string> log, string? lockDir = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (!GameLock.IsDevMachine(lockDir)) return null;
        return FromPath(path, bufferMs, log);
    }

    public static ShownJournal? FromPath(string? path, uint bufferMs, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir is not null) Directory.CreateDirectory(dir);
            // Create truncates an earlier journal. Other processes can still read while it is
            // being written.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            // No byte-order mark, so the header line parses as plain JSON.
            var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            log("shown-position journal: " + path);
            return new ShownJournal(writer, bufferMs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            log($"shown-position journal {path} cannot be opened: {ex.Message}");
            return null;
        }
    }

    public void Sample(uint playerId, ulong t, GxVec3 position)
    {
        if (!_samples.TryGetValue(playerId, out var list))
            _samples[playerId] = list = new List<(ulong, GxVec3)>();
        list.Add((t, position));
        // Drops the oldest entries so that only the newest KeepSamples remain. This assumes
        // samples are added in time order.
        if (list.Count > KeepSamples) list.RemoveRange(0, list.Count - KeepSamples);
    }

    public void Forget(uint playerId)
    {
        _samples.Remove(playerId);
        _lastReal.Remove(playerId);
    }

    /// Write one row per remote player. `errorOf` is the shown body's
    /// distance from the simulation's destination; null when there is none.
    public void Tick(ulong nowMs, Func<uint, float?> errorOf, Func<uint, PuppetShown?>? realOf = null, uint? bufferMs = null)
    {
        // The first call always writes. If nowMs goes backwards, the unsigned difference wraps to
        // a large value and a row is written.
        if (_any && nowMs - _lastTick < EveryMs) return;
        _any = true;
        _lastTick = nowMs;

        var buffer = bufferMs ?? _bufferMs;
        // Clamped so the unsigned subtraction cannot wrap. Example: nowMs=80, buffer=100 gives
        // target 0, which plays back the oldest sample as held.
        var target = nowMs >= buffer ? nowMs - buffer : 0UL;
        var nowUnix = _unixMs();
        foreach (var (id, samples) in _samples)
        {
            if (!Playback(samples, target, out var at, out var held)) continue;
            var err = errorOf(id);
            var newest = samples[^1].Pos;
            var srv = MathF.Sqrt(
                (at.X - newest.X) * (at.X - newest.X) +
                (at.Y - newest.Y) * (at.Y - newest.Y) +
                (at.Z - newest.Z) * (at.Z - newest.Z));
            // Invariant culture keeps '.' as the decimal separator so every row stays valid JSON.
            var errText = err.HasValue ? err.Value.ToString("0.###", CultureInfo.InvariantCulture) : "null";

            var body = realOf?.Invoke(id);
            if (body is { } shown)
            {
                // The same reading can come back many times; write only on
                // change, so a static body cannot fill the disk.
                if (_lastReal.TryGetValue(id, out var last) && last == shown.UnixMs) continue;
                _lastReal[id] = shown.UnixMs;
                _out.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{{\"t\":{shown.UnixMs},\"id\":{id},\"x\":{shown.At.X:0.###},\"y\":{shown.At.Y:0.###},\"z\":{shown.At.Z:0.###},\"h\":{shown.Heading:0.####},\"src\":\"real\",\"held\":{(held ? 1 : 0)},\"err\":{errText},\"srv\":{srv:0.###},\"b\":{buffer}}}"));
            }
            else
            {
                // No reading from the game: write the buffered position,
                // marked as approximate.
                _lastReal.Remove(id);
                _out.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{{\"t\":{nowUnix},\"id\":{id},\"x\":{at.X:0.###},\"y\":{at.Y:0.###},\"z\":{at.Z:0.###},\"src\":\"approx\",\"held\":{(held ? 1 : 0)},\"err\":{errText},\"srv\":{srv:0.###},\"b\":{buffer}}}"));
            }
        }
        // Flushes at most once per second. Rows written between flushes may be lost if the process
        // dies.
        if (nowMs - _lastFlush >= 1000)
        {
            _lastFlush = nowMs;
            _out.Flush();
        }
    }

    /// Where the buffer says the player stood at `target`. Held is true when
    /// `target` falls outside the recorded window.
    internal static bool Playback(IReadOnlyList<(ulong T, GxVec3 Pos)> samples, ulong target, out GxVec3 at, out bool held)
    {
        held = false;
        at = default;
        if (samples.Count == 0) return false;
        if (target <= samples[0].T)
        {
            at = samples[0].Pos;
            held = target < samples[0].T;
            return true;
        }
        var last = samples[^1];
        if (target >= last.T)
        {
            at = last.Pos;
            held = target > last.T;
            return true;
        }
        var i = 1;
        while (samples[i].T < target) i++;
        var (a, p) = samples[i - 1];
        var (b, q) = samples[i];
        // b > a is guaranteed here (samples[i-1].T < target <= samples[i].T), so there is no
        // division by zero. Example: a=100, b=150, target=120 gives u=0.4.
        var u = (target - a) / (float)(b - a);
        at = new GxVec3(p.X + (q.X - p.X) * u, p.Y + (q.Y - p.Y) * u, p.Z + (q.Z - p.Z) * u);
        return true;
    }

    public void Dispose()
    {
        // A failure while closing is ignored so that disposal does not throw.
        try { _out.Flush(); _out.Dispose(); } catch (IOException) { }
    }
}
