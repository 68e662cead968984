namespace MeldeDor.Server.Network;

/// <summary>
/// Decides whether a fixed-rate "send" is owed now: accrue frame time, fire once per interval,
/// keep the overshoot. Separated from wall-clock time so callers and tests run at exactly
/// the rate they're told to with no OS timer involved.
///
/// The remainder is dropped rather than carried over once it's a full interval past, so a
/// starved stretch does not schedule a catch-up burst.
/// </summary>
public static class Cadence
{
    /// <summary>Returns true when a send is owed.</summary>
    public static bool Tick(ref float timer, float deltaSeconds, float interval)
    {
        // The overshoot is kept. With interval 0.1, a timer of 0.05 plus a delta of 0.08 gives
        // 0.13, so this fires and leaves 0.03.
        timer += deltaSeconds;
        if (timer < interval)
        {
            return false;
        }

        timer -= interval;
        // After a stall, for example a delta of 0.35 against 0.1, one send fires and the timer
        // resets to 0, with no catch-up burst.
        if (timer >= interval)
        {
            timer = 0f;
        }
        return true;
    }
}
