using MeldeDor.Client.Executor;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>Who dealt a hit, as this client knows it: kind 1 player, 2 ped, 3 vehicle, 0 none;
/// <paramref name="Ours"/> when it is this client's own player or vehicle.</summary>
internal readonly record struct HitAttacker(byte Kind, uint Id, bool Ours);

/// <summary>A hit report, whether its attacker was seen and whether the attacker is this client's own.</summary>
internal readonly record struct HitOutcome(HitReportPacket Report, bool BySeen, bool Ours);

/// <summary>
/// The executor tells of a hit in up to three events, one after another: the hit, its part and its
/// attacker. The report waits here for the other two, and is given up without its attacker after
/// <see cref="WaitMs"/> or when the next hit comes. The part and the attacker name their hit by its id.
/// </summary>
internal sealed class HitBuffer
{
    public const ulong WaitMs = 200;

    private HitReportPacket _pending;
    private ulong _due;
    private uint _id;
    private bool _waiting;

    /// <summary>Holds a new report; the one held before it, if any, is handed back to go without its attacker.</summary>
    public HitReportPacket? Push(HitReportPacket report, uint id, ulong nowMs)
    {
        HitReportPacket? before = _waiting ? _pending : null;
        (_pending, _id, _due, _waiting) = (report, id, nowMs + WaitMs, true);
        return before;
    }

    public void CompletePart(in GxEvent part)
    {
        if (!_waiting || part.Id != _id) return;
        _pending.Bone = part.C;
        _pending.BodyPart = (byte)part.D;
        _pending.Point = Axes.ToWire(part.Point);
    }

    public HitOutcome? CompleteBy(in GxEvent by, HitAttacker attacker)
    {
        if (!_waiting || by.Id != _id) return null;
        _waiting = false;
        _pending.AttackerKind = attacker.Kind;
        _pending.AttackerId = attacker.Id;
        _pending.Cause = (byte)by.C;
        return new HitOutcome(_pending, true, attacker.Ours);
    }

    /// <summary>The held report once it is due, without its attacker.</summary>
    public HitOutcome? ExpireOutcome(ulong nowMs)
    {
        if (!_waiting || nowMs < _due) return null;
        _waiting = false;
        return new HitOutcome(_pending, false, false);
    }
}
