using System.Runtime.InteropServices;
using MeldeDor.Client.Sync;

namespace MeldeDor.Client.Executor;

/// <summary>
/// The executor's world reset: asked once, answered with what it removed (GxResetDone), and
/// given up when no answer comes.
/// </summary>
internal sealed class WorldReset
{
    /// <summary>How long an unanswered reset is waited for.</summary>
    public const ulong AnswerMs = 5000;

    bool _sent;
    ulong _since;

    public bool Active { get; private set; }

    /// <summary>The outcome of the last reset that ended.</summary>
    public ResetOutcome? Last { get; private set; }

    public void Begin(ulong now, GxSend send)
    {
        Active = true;
        _since = now;
        _sent = false;
        Pump(now, send);
    }

    /// <summary>Sends the ask until it is on its way, and gives up once the answer is overdue.</summary>
    public void Pump(ulong now, GxSend send)
    {
        if (!Active) return;
        if (now >= _since + AnswerMs)
        {
            GiveUp($"no answer in {AnswerMs} ms");
            return;
        }

        if (!_sent) _sent = send(GxMessage.Reset, [], 0);
    }

    public void GiveUp(string why)
    {
        if (!Active) return;
        Active = false;
        Last = ResetOutcome.Failed(why);
    }

    /// <summary>The executor's answer: the outcome, or null when no reset was waiting for one.</summary>
    public ResetOutcome? OnDone(ReadOnlySpan<byte> payload)
    {
        if (!Active) return null;
        Active = false;
        Last = !MemoryMarshal.TryRead(payload, out GxResetDone done) ? ResetOutcome.Failed("the answer is too short")
            : done.Status == 0 ? new ResetOutcome(ResetState.Clean, done)
            : ResetOutcome.Failed($"the executor answered status {done.Status}");
        return Last;
    }
}
