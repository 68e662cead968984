using System.Text.Json;

namespace MeldeDor.Client;

/// <summary>
/// Gate before a runtime attaches to a game: the owner and game pid in the holder
/// file that tools/game-lock.ps1 acquire writes must match the caller's owner and
/// the executor pid.
/// </summary>
internal static class GameLock
{
    /// <summary>
    /// Used when MELDEDOR_GAME_LOCK_DIR is unset or empty.
    /// </summary>
    public const string DefaultDir = @"C:\Projects\gta6-runs\lock";

    /// <summary>Environment variable naming the lock directory.</summary>
    public const string DirVariable = "MELDEDOR_GAME_LOCK_DIR";

    /// <summary>The owner the game's lock must carry. --game-owner takes its place.</summary>
    public const string OwnerVariable = "MELDEDOR_GAME_OWNER";

    /// <summary>A refusal starts with this.</summary>
    public const string RefusalPrefix = "refusing to attach";

    /// <summary>
    /// Part of the refusal when the game pid in the lock is not the executor's pid.
    /// </summary>
    public const string NotRecordedMarker = "is not the game recorded in the lock of";

    /// <summary>
    /// Callers tell this refusal apart by its text, so NotRecordedMarker must stay verbatim in the
    /// message built in Check.
    /// </summary>
    public static bool IsNotRecordedYet(string refusal) =>
        refusal.Contains(NotRecordedMarker, StringComparison.Ordinal);

    /// <summary>Re-read on every use, so a test can point it at its own directory.</summary>
    public static string Dir =>
        Environment.GetEnvironmentVariable(DirVariable) is { Length: > 0 } d ? d : DefaultDir;

    /// <summary>The owner from the environment, when no explicit name was given.</summary>
    public static string? OwnerFromEnvironment =>
        Environment.GetEnvironmentVariable(OwnerVariable) is { Length: > 0 } o ? o : null;

    /// <summary>
    /// True when the lock directory holds a holder file.
    /// </summary>
    public static bool IsDevMachine(string? dir = null)
    {
        try
        {
            // Only the holder file's existence is checked. Its contents are not read here.
            return File.Exists(Path.Combine(dir ?? Dir, "game.holder"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null when attaching is allowed, otherwise a line that starts with
    /// <see cref="RefusalPrefix"/>.
    ///
    /// Owner names are compared case sensitively. <paramref name="owner"/> is the
    /// caller's owner name, already resolved.
    /// </summary>
    public static string? Check(string? owner, uint executorPid, string? dir = null)
    {
        string holderFile = Path.Combine(dir ?? Dir, "game.holder");
        string holder, locked, note;
        long gamePid;
        // No holder file leaves the gate off; one that cannot be read refuses.
        try
        {
            if (!File.Exists(holderFile)) return null;
            holder = File.ReadAllText(holderFile);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"{RefusalPrefix}: game lock {holderFile} cannot be read ({e.Message})";
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(holder.TrimStart('\uFEFF'));
            JsonElement root = doc.RootElement;
            // A missing or null owner becomes "". It can never match, because an empty caller
            // owner is refused first.
            locked = root.TryGetProperty("owner", out var o) ? o.GetString() ?? "" : "";
            note = root.TryGetProperty("note", out var n) ? n.GetString() ?? "" : "";
            // A missing or non-integer game_pid becomes 0, which the pid check refuses.
            gamePid = root.TryGetProperty("game_pid", out var p) && p.TryGetInt64(out long v) ? v : 0;
        }
        catch (JsonException)
        {
            return $"{RefusalPrefix}: game lock {holderFile} is unreadable; " +
                "take the lock first (tools/game-lock.ps1 acquire)";
        }

        string heldBy = $"the game is held by '{locked}' (note '{note}')";
        // Owner checks come first, so the not-recorded refusal only appears once the owner
        // matches.
        if (string.IsNullOrEmpty(owner))
            return $"{RefusalPrefix}: {heldBy}; give your owner name with --game-owner or {OwnerVariable}";
        if (!string.Equals(owner, locked, StringComparison.Ordinal))
            return $"{RefusalPrefix}: {heldBy}, not by '{owner}'; " +
                "take the lock first (tools/game-lock.ps1 acquire)";
        // The lock must name this executor's pid.
        if (gamePid <= 0 || gamePid != executorPid)
            return $"{RefusalPrefix}: the executor (pid {executorPid}) {NotRecordedMarker} '{locked}' " +
                $"(game pid {gamePid})";
        return null;
    }
}
