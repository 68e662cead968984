namespace MeldeDor.Client.Executor;

/// <summary>
/// How a world reset went: done with what the executor removed and left, skipped, or failed,
/// with the reason for the last two.
/// </summary>
internal sealed record ResetOutcome(ResetState State, GxResetDone Counts, string? Error = null)
{
    public static ResetOutcome Skipped(string why) => new(ResetState.Skipped, default, why);

    public static ResetOutcome Failed(string why) => new(ResetState.Failed, default, why);

    /// <summary>Whether the weapons the previous server gave stay with the player.</summary>
    public bool WeaponsSurvive => ((GxResetLeft)Counts.NotReset & GxResetLeft.Weapons) != 0;

    public string Describe() => State switch
    {
        ResetState.Clean => $"world reset: removed {Counts.Puppets} puppets, {Counts.Vehicles} vehicles, {Counts.Objects} objects, "
            + $"{Counts.Blips} blips, {Counts.Cams} cams; not reset: {(Counts.NotReset == 0 ? "nothing" : ((GxResetLeft)Counts.NotReset).ToString())}",
        ResetState.Skipped => "world reset skipped: " + Error,
        _ => "world reset failed: " + Error,
    };
}
