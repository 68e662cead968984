using System.Runtime.InteropServices;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client;

internal sealed partial class Core
{
    /// <summary>One message from the executor (<see cref="ExecutorLink.Receive"/>).</summary>
    void OnExecutorMessage(ushort type, uint callId, ReadOnlySpan<byte> payload)
    {
        switch (type)
        {
            case GxMessage.HelloAck:
                if (!_helloAcked)
                {
                    _helloAcked = true;
                    OnHelloAcked();
                }
                break;
            case GxMessage.Result:
                // Looks and objects know their calls by the bits of the id; the rest are the scripts'.
                if (_vlooks.OnResult(callId, payload) || _objects.OnResult(callId, payload, _sendToExecutor) || _looks.OnOwn(callId, payload, SendLook))
                {
                    break;
                }

                if (_natives.Complete(callId, payload) is { } done)
                {
                    NativeResult(done.ScriptId, done.Status, done.Cells);
                }
                break;
            case GxMessage.Reset:
                // A leave reports its own reset; the attach-time one is logged here.
                if (_worldReset.OnDone(payload) is { } outcome && Volatile.Read(ref _leaveReason) is null)
                {
                    ReportReset(outcome);
                }
                break;
            case GxMessage.Events when MemoryMarshal.TryRead(payload, out GxEvent e):
                switch (e.Type)
                {
                    case GxEventType.Hit:
                        OnHit(in e);
                        break;
                    case GxEventType.HitPart:
                        OnHitPart(in e);
                        break;
                    case GxEventType.HitBy:
                        OnHitBy(in e);
                        break;
                    case GxEventType.ObjectMade:
                        _objects.OnEvent(e.A, e.B, e.C);
                        break;
                }
                break;
            case GxMessage.ModelKeys:
                _models.OnKeys(payload);
                break;
        }
    }
}
