using System.Text.Json;

namespace MeldeDor.Client.Launcher;

/// <summary>
/// The lines this process reports to the launcher.
///
/// Everything here goes to STDOUT as one JSON object per line, prefixed MELDEDOR-EVENT.
///
/// A process has exactly one `left`: a second close path cannot print it twice.
/// </summary>
internal sealed class LauncherEvents
{
    /// <summary>
    /// The trailing space belongs to the prefix, and the JSON follows it directly.
    /// </summary>
    public const string Prefix = "MELDEDOR-EVENT ";

    /// <summary>The stage names reported by <see cref="Stage"/>.</summary>
    public const string StageAttached = "attached";
    public const string StageResources = "resources";
    public const string StageJoined = "joined";

    /// <summary>
    /// The capability names announced in the handshake.
    /// </summary>
    public static readonly string[] Caps = {
        "leave",
    };

    /// <summary>
    /// This never returns to 0, so one instance reports `left` at most once.
    /// </summary>
    private int _leftPrinted;

    /// <summary>The assembly version, or "0" when it has none.</summary>
    public static string Version => typeof(LauncherEvents).Assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>
    /// Where the lines go, in production stdout. A property so the contract
    /// is testable without a process.
    /// </summary>
    public Action<string> Sink { get; set; } = Console.WriteLine;

    /// <summary>
    /// The handshake. The version defaults to this assembly's.
    /// </summary>
    public void Hello(string? version = null) => Emit(new()
    {
        ["event"] = "hello",
        ["caps"] = Caps,
        ["version"] = version ?? Version,
    });

    /// <param name="stage">the stage name.</param>
    /// <param name="done">progress so far, if known.</param>
    /// <param name="total">the total the progress counts towards, if known.</param>
    public void Stage(string stage, int? done = null, int? total = null)
    {
        var ev = new Dictionary<string, object?> { ["event"] = "stage", ["stage"] = stage };
        // Unknown progress omits the key rather than writing null.
        if (done is { } d) ev["done"] = d;
        if (total is { } t) ev["total"] = t;
        Emit(ev);
    }

    /// <remarks>
    /// Returns false when the close was already reported (Interlocked exchange), so a second
    /// close path cannot print twice.
    /// </remarks>
    public bool Left(string reason, LeaveReport report)
    {
        // The flag is set before anything is built. If the sink throws, the `left` still counts as
        // printed and a later call returns false.
        if (Interlocked.Exchange(ref _leftPrinted, 1) == 1) return false;

        var ev = new Dictionary<string, object?>
        {
            ["event"] = "left",
            ["reason"] = reason,
            ["ok"] = report.Ok,
            ["elapsed_ms"] = report.ElapsedMs,
            ["steps"] = report.Order,
        };
        // Errors are joined as one string, e.g. ["a: x", "b: y"] becomes "a: x; b: y".
        if (report.Errors.Count > 0) ev["error"] = string.Join("; ", report.Errors);
        if (report.TimedOut) ev["timed_out"] = true;
        // "world" is set whenever the world reset produced an outcome; the counts travel
        // with it only on `clean`.
        if (report.World is { } w)
        {
            // The enum name is lowercased the invariant way, e.g. Clean becomes "clean", whatever
            // the culture.
            ev["world"] = w.State.ToString().ToLowerInvariant();
            if (w.State == Executor.ResetState.Clean)
            {
                ev["reset"] = new Dictionary<string, object?>
                {
                    ["puppets"] = w.Counts.Puppets,
                    ["vehicles"] = w.Counts.Vehicles,
                    ["objects"] = w.Counts.Objects,
                    ["blips"] = w.Counts.Blips,
                    ["cams"] = w.Counts.Cams,
                    ["not_reset"] = w.Counts.NotReset,
                    ["weapons_survive"] = w.WeaponsSurvive,
                };
            }
        }
        Emit(ev);
        return true;
    }

    /// <summary>
    /// Convenience for a close that never came back: the same contract with an empty
    /// report, so `left` is still sent.
    /// </summary>
    public bool LeftTimedOut(string reason, long elapsedMs) =>
        Left(reason, new LeaveReport(reason, new(), new() { "leave did not finish in time" }, null, elapsedMs, true));

    /// <summary>
    /// The serializer writes compact single-line JSON by default, which keeps each event on one
    /// stdout line.
    /// </summary>
    private void Emit(Dictionary<string, object?> fields) => Sink(Prefix + JsonSerializer.Serialize(fields));
}
