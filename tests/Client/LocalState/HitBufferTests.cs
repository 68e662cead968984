using System.Numerics;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Sync;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Tests.Client.LocalState;

public class HitBufferTests
{
    static readonly HitReportPacket Hurt = new() { Observed = 1, Damage = 10, Weapon = 5 };

    [Fact]
    public void HitIsCompletedByItsPartAndAttacker()
    {
        var hits = new HitBuffer();
        Assert.Null(hits.Push(Hurt, 7, 1000));

        // The part and attacker of hit 6, which made no report, are not this one's.
        hits.CompletePart(new GxEvent { Type = GxEventType.HitPart, Id = 6, C = 1, D = 2 });
        Assert.Null(hits.CompleteBy(new GxEvent { Type = GxEventType.HitBy, Id = 6, A = 1 }, new HitAttacker(1, 1, true)));
        hits.CompletePart(new GxEvent { Type = GxEventType.HitPart, Id = 7, C = 31086, D = 1, Point = new GxVec3(1, 2, 3) });
        var done = hits.CompleteBy(new GxEvent { Type = GxEventType.HitBy, Id = 7, A = 4, B = 2, C = 1 }, new HitAttacker(1, 9, false));

        Assert.NotNull(done);
        var (report, bySeen, ours) = done.Value;
        Assert.True(bySeen);
        Assert.False(ours);
        Assert.Equal((byte)1, report.AttackerKind);
        Assert.Equal(9u, report.AttackerId);
        Assert.Equal((byte)1, report.Cause);
        Assert.Equal(31086u, report.Bone);
        Assert.Equal((byte)1, report.BodyPart);
        Assert.Equal(new Vector3(1, 3, 2), report.Point);
        Assert.Null(hits.ExpireOutcome(9000));
    }

    [Fact]
    public void HitWithoutAttackerIsGivenUpWhenDueOrWhenTheNextComes()
    {
        var hits = new HitBuffer();
        hits.Push(Hurt, 1, 2000);
        Assert.Null(hits.ExpireOutcome(2000 + HitBuffer.WaitMs - 1));
        var due = hits.ExpireOutcome(2000 + HitBuffer.WaitMs);
        Assert.NotNull(due);
        Assert.False(due.Value.BySeen);
        Assert.Equal(10f, due.Value.Report.Damage);
        Assert.Null(hits.CompleteBy(new GxEvent { Type = GxEventType.HitBy }, new HitAttacker(1, 9, false)));

        hits.Push(Hurt, 2, 3000);
        Assert.Equal(Hurt, hits.Push(Hurt with { Damage = 20 }, 3, 3010));
    }
}
