namespace MeldeDor.Client.Net;

/// <summary>
/// Paces re-establishing a lost connection or process, by a wall-clock reading in milliseconds.
/// </summary>
/// <remarks>
/// The wait starts at <see cref="FirstMs"/> and doubles with each further loss, up to <see cref="MaxMs"/>.
/// A kick stops all retries.
/// </remarks>
internal sealed class Backoff
{
    /// <summary>The first wait after a loss.</summary>
    public const int FirstMs = 3_000;

    /// <summary>The longest wait we reach.</summary>
    public const int MaxMs = 30_000;

    /// <summary>True once the server has kicked us; nothing is retried after that.</summary>
    public bool Stopped { get; private set; }

    /// <summary>Record a loss; Due does nothing before the delay from this wall-clock reading passes.</summary>
    /// <remarks>
    /// A kick is what stops us, and it gets no delay.
    /// </remarks>
    public void Lost(ulong nowMs, bool kicked)
    {
        if (kicked)
        {
            Stopped = true;
            // Clearing the deadline too keeps Due false; Connected does not reset Stopped.
            _dueAt = 0;
            return;
        }

        _failures++;
        // The shift is capped at 4 so it cannot overflow as failures grow: the waits run 3, 6, 12
        // and 24 s, then 48 s clipped to 30 s.
        _dueAt = nowMs + (ulong)Math.Min(MaxMs, FirstMs << Math.Min(_failures - 1, 4));
    }

    /// <summary>A connection completed end to end; the next loss starts again at <see cref="FirstMs"/>.</summary>
    public void Connected()
    {
        _failures = 0;
        _dueAt = 0;
    }

    /// <summary>True once the delay has passed, and never again until the next loss.</summary>
    public bool Due(ulong nowMs)
    {
        if (Stopped || _dueAt == 0 || nowMs < _dueAt)
        {
            return false;
        }

        // Clearing it makes each loss yield at most one true.
        _dueAt = 0;
        return true;
    }

    private ulong _dueAt;
    private int _failures;
}
