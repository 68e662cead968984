namespace MeldeDor.Client.Launcher;

/// <summary>
/// What one leave produced, in the order it ran.
/// </summary>
/// <param name="World">what the world reset returned; null when its step did not run
/// or threw. When null the `left` event carries no world key.</param>
internal sealed record LeaveReport(string Reason, List<string> Order, List<string> Errors,
    Executor.ResetOutcome? World, long ElapsedMs, bool TimedOut)
{
    /// <summary>
    /// Every budget skip adds an error, so a timed-out leave is never Ok.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}

/// <summary>
/// The steps of a leave, run in order: quit the server, stop the scripts, reset the
/// world, reset the core.
///
/// The whole sequence runs under a SINGLE budget handed to <see cref="Run"/>; a step
/// that comes due after the budget is spent is skipped and recorded as such.
/// </summary>
internal static class LeaveSequence
{
    public const string StepQuit = "quit-server";
    public const string StepScripts = "stop-scripts";
    public const string StepWorld = "reset-world";
    public const string StepCore = "reset-core";

    /// <summary>
    /// The ONE budget the whole leave shares (not per step).
    /// </summary>
    public const int TotalMs = 10_000;

    /// <summary>The world reset's share. Sliced out of the total, not added to it.</summary>
    public const int WorldResetMs = 2_000;

    /// <summary>The server quit's share. Sliced out of the total, not added to it.</summary>
    public const int QuitMs = 500;

    /// <param name="nowMs">monotonic clock, injectable so the order test does not wait in real time.</param>
    public static LeaveReport Run(ILeaveSteps steps, string reason, Func<long> nowMs,
        int totalMs = TotalMs, int worldMs = WorldResetMs, int quitMs = QuitMs)
    {
        var start = nowMs();
        var order = new List<string>();
        var errors = new List<string>();
        var timedOut = false;
        Executor.ResetOutcome? world = null;

        // Clamped at zero: with a 10,000 ms total and 10,400 ms elapsed this gives 0, not -400.
        int RemainingMs() => (int)Math.Max(0, totalMs - (nowMs() - start));

        // Running out of budget records the skip as an error and marks the leave timed out.
        bool Due(string name)
        {
            // The budget is checked only before a step starts, and a step that overruns is not cut
            // short here.
            if (RemainingMs() > 0) return true;
            timedOut = true;
            errors.Add($"{name}: skipped, the {totalMs} ms budget is spent");
            return false;
        }

        // The step is recorded before it runs, so one that throws still appears in the order. Quit
        // gets the smaller of its share and what is left, e.g. 500 with 9,800 remaining, 300 with
        // 300 remaining.
        if (Due(StepQuit)) { order.Add(StepQuit); Guard(StepQuit, errors, () => steps.QuitServer(Math.Min(quitMs, RemainingMs()))); }
        if (Due(StepScripts)) { order.Add(StepScripts); Guard(StepScripts, errors, steps.StopScripts); }
        if (Due(StepWorld))
        {
            order.Add(StepWorld);
            Guard(StepWorld, errors, () =>
            {
                // If this throws, world stays null and the `left` event carries no world key.
                world = steps.ResetWorld(Math.Min(worldMs, RemainingMs()));
                // A failed reset comes back as an outcome, not an exception, so it is turned into
                // an error here to make Ok false.
                if (world is { State: Executor.ResetState.Failed } failed)
                    errors.Add($"{StepWorld}: {failed.Error}");
            });
        }
        if (Due(StepCore)) { order.Add(StepCore); Guard(StepCore, errors, steps.ResetCore); }

        // Elapsed is measured at the end and can exceed the total when the last step overran.
        return new LeaveReport(reason, order, errors, world, nowMs() - start, timedOut);
    }

    /// <summary>
    /// A step that throws does not abort the sequence: the exit path must not be stopped by
    /// the first thing that goes wrong in a process already leaving.
    /// </summary>
    private static void Guard(string name, List<string> errors, Action step)
    {
        try { step(); }
        catch (Exception e) { errors.Add($"{name}: {e.GetType().Name}: {e.Message}"); }
    }
}
