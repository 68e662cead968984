using System.Text.Json;
using System.Text.Json.Nodes;

namespace MeldeDor.Client.Launcher;

/// <summary>
/// The ONE leave request the launcher sends on stdin. It is the process's reason to
/// die, and it is only ever sent on the way out.
/// </summary>
/// <param name="Reason">"switch" or "quit". A request without a reason is a quit.</param>
internal readonly record struct LeaveRequest(string Reason);

/// <summary>
/// Parses the launcher &lt;-&gt; client channel messages, one JSON object per line:
///
///     { "cmd": "leave", "reason": "quit" }
///     { "cmd": "leave", "reason": "switch" }
///
/// It is pure on purpose: every way of getting the wire shape wrong fails *quietly* --
/// an unreadable line is just dropped. Keeping the parse apart from the channel lets the
/// contract be tested without a process.
///
/// JsonNode.Parse, not JsonDocument + JsonElement: a JsonElement keeps a reference to the
/// JsonDocument that created it, so returning one out of `using` is a use-after-dispose
/// waiting to happen. JsonObject owns its own values and is safe to hand off.
/// </summary>
internal static class LauncherCommands
{
    /// <summary>Leave, naming a switch.</summary>
    public const string Switch = "switch";

    /// <summary>Leave, quitting.</summary>
    public const string Quit = "quit";

    /// <summary>
    /// Parses one line. Returns the request, or null for anything else, saying why. An
    /// unknown "cmd" is neither a leave nor a bug in the caller: dropping a line we don't
    /// recognise is the required behaviour, not an error.
    /// </summary>
    public static LeaveRequest? Parse(string? line, out string? ignored)
    {
        // Cleared first so a known leave returns with ignored still null; every other exit sets
        // it.
        ignored = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            ignored = "empty line";
            return null;
        }

        JsonNode? root;
        // Malformed text throws JsonException here. The literal null parses to a null root and is
        // caught by the object check below.
        try { root = JsonNode.Parse(line); }
        catch (JsonException e)
        {
            ignored = "not JSON (" + e.Message + ")";
            return null;
        }

        // A top-level array, a scalar or a JSON null is dropped here.
        if (root is not JsonObject obj)
        {
            ignored = "not a JSON object";
            return null;
        }

        var cmd = StringOf(obj, "cmd");
        if (cmd != "leave")
        {
            ignored = cmd is null ? "no cmd" : $"unknown cmd '{Clip(cmd)}'";
            return null;
        }

        var reason = StringOf(obj, "reason");
        // The match is exact and case-sensitive: "Quit" is not recognised and ends up as a quit
        // below.
        if (reason is Switch or Quit) return new LeaveRequest(reason);

        // "leave" without a recognised reason still has to leave -- the safe over the
        // precise one.
        ignored = reason is null
            ? "leave without a reason: treated as quit"
            : $"leave with reason '{Clip(reason)}': treated as quit";
        // This is the only exit that both sets ignored and returns a request, so the caller logs
        // the line and still leaves.
        return new LeaveRequest(Quit);
    }

    /// <summary>
    /// A missing key and a value of the wrong type are the same answer here.
    /// </summary>
    private static string? StringOf(JsonObject obj, string key)
    {
        // A number, boolean or nested value for the key gives null, the same as a missing key.
        try { return obj[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; }
        catch (InvalidOperationException) { return null; }  // not a JSON primitive
    }

    /// <summary>
    /// A 100-character value logs as its first 40 characters plus "...", which is 43 in all.
    /// </summary>
    private static string Clip(string s) => s.Length <= 40 ? s : s[..40] + "...";
}
