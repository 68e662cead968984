namespace MeldeDor.Client.Sync;

/// <summary>
/// The delay remote players are played back at. Fixed, it is the number it was given. Adaptive, it
/// follows the 95th percentile of how far each remote state arrives past the state before it, plus
/// <see cref="MarginMs"/>, so the next state is nearly always there when playback reaches the last.
/// </summary>
internal sealed class PlaybackBuffer
{
    public const uint StartMs = 100;
    public const uint MarginMs = 20;
    public const uint MinMs = 50, MaxMs = 1000;

    // Deliveries older than this no longer count; one past MaxMs is a pause in sending, not a delivery.
    public const ulong WindowMs = 10_000;
    public const int MinDeliveries = 20;

    // How often the target is worked out again, and the least change worth telling the executor.
    public const ulong EveryMs = 1000;
    public const uint StepMs = 5;

    private readonly Dictionary<uint, Queue<(ulong At, uint Ms)>> _byPlayer = new();
    private ulong _checkedAt;

    public PlaybackBuffer(uint? fixedMs)
    {
        Adaptive = fixedMs is null;
        TargetMs = fixedMs ?? StartMs;
    }

    public bool Adaptive { get; }

    public uint TargetMs { get; private set; }

    // The delay last handed to the executor, null before the first.
    public uint? AppliedMs { get; private set; }

    // A remote state arrived at arrivalMs, lateMs past the state before it.
    public void Delivered(uint playerId, ulong arrivalMs, ulong lateMs)
    {
        if (!Adaptive || lateMs > MaxMs) return;
        if (!_byPlayer.TryGetValue(playerId, out var q)) _byPlayer[playerId] = q = new();
        q.Enqueue((arrivalMs, (uint)lateMs));
    }

    public void Forget(uint playerId) => _byPlayer.Remove(playerId);

    // The executor was given TargetMs at nowMs.
    public void Sent(ulong nowMs)
    {
        AppliedMs = TargetMs;
        _checkedAt = nowMs;
    }

    // Whether the target changed: at most once per EveryMs, from the deliveries in the window.
    public bool Update(ulong nowMs)
    {
        if (!Adaptive || nowMs - _checkedAt < EveryMs) return false;
        _checkedAt = nowMs;
        var all = new List<uint>();
        foreach (var q in _byPlayer.Values)
        {
            while (q.Count > 0 && q.Peek().At + WindowMs < nowMs) q.Dequeue();
            foreach (var (_, ms) in q) all.Add(ms);
        }
        if (all.Count < MinDeliveries) return false;
        all.Sort();
        var p95 = all[(int)Math.Ceiling(all.Count * 0.95) - 1];
        var target = Math.Clamp(p95 + MarginMs, MinMs, MaxMs);
        if (Math.Abs((long)target - TargetMs) < StepMs) return false;
        TargetMs = target;
        return true;
    }
}
