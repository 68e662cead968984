using System.Globalization;
using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Scripts;

/// <summary>
/// Passes native calls from the server on to the game process. A request
/// leaves wearing an id, and the answer comes back later with the id and the
/// cells.
///
/// Fire-and-forget is the default. A request with a script id waits for its
/// answer, for a while.
/// </summary>
internal sealed partial class NativeCalls
{
    public const int TimeoutMs = 5000;

    /// <summary>No game process behind this client: the request went nowhere, and nothing will answer.</summary>
    public const int NoGame = -3;

    public const int BadArguments = -2;

    public const int NoAnswer = -5;

    readonly record struct Pending(long ScriptId, string Name, ulong SentAt);

    readonly Dictionary<uint, Pending> _pending = [];
    uint _next = 1;

    public int Waiting => _pending.Count;

    /// <summary>
    /// Checks the request before anything is promised: a status returned before
    /// the trap has seen the frame is a status the caller will never hear about,
    /// so a bad argument has to be said here and never under a script id.
    /// </summary>
    public int Send(ExecutorLink executor, bool gameThere, JsonObject m, ulong now, out long scriptId)
    {
        scriptId = (long?)m["id"] ?? 0;
        string name = (string?)m["name"] ?? string.Empty;
        int results = (int?)m["results"] ?? 1;
        bool handles = (bool?)m["handles"] ?? false;
        uint flags = ((bool?)m["script"] == true ? 4u : 0)
                     | ((bool?)m["entityResult"] == true ? 8u : 0);

        JsonArray cells = m["cells"] as JsonArray ?? [];

        // A name longer than its own field spills into the cells, and together
        // they have to fit in 32 of them.
        if (name.Length is > 168 or 0
            || cells.Count + TailCells(name) > 32
            || scriptId != 0 && results is < 1 or > 8)
            return BadArguments;

        var values = new ulong[cells.Count];
        for (int i = 0; i < values.Length; i++)
        {
            if (!ulong.TryParse((string?)cells[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]))
                return BadArguments;
        }

        if (!gameThere || !executor.Attached) return NoGame;

        byte[] body = Encode(name, values, handles, scriptId == 0 ? 0 : results, flags);

        // A fire-and-forget call has no caller waiting, so it goes out with id 0.
        uint id = scriptId == 0 ? 0 : _next++;
        bool sent = executor.Send(scriptId == 0 ? GxMessage.Call : GxMessage.CallForResult, body, id);

        // Remembered only once the frame is actually on its way: a call that
        // never left can never come back, and an entry for it would only run
        // into the timeout.
        if (sent && scriptId != 0) _pending[id] = new Pending(scriptId, name, now);

        return sent ? 0 : NoGame;
    }

    /// <summary>How many cells a name longer than its 48 byte field takes up.</summary>
    internal static int TailCells(string name)
    {
        return name.Length > 48 ? ((name.Length - 48) + 7) / 8 : 0;
    }

    /// <summary>
    /// Everything still waiting after <see cref="TimeoutMs"/> without an answer,
    /// and from now on ignored.
    /// </summary>
    public List<long> Expire(ulong now)
    {
        var gone = _pending.Where(kv => now > kv.Value.SentAt && now - kv.Value.SentAt > TimeoutMs).ToList();
        foreach (var kv in gone) _pending.Remove(kv.Key);
        return gone.Select(static kv => kv.Value.ScriptId).ToList();
    }

    /// <summary>The game process went away: none of these can ever come back.</summary>
    public List<long> DropAll()
    {
        var ids = _pending.Values.Select(static p => p.ScriptId).ToList();
        _pending.Clear();
        return ids;
    }
}
