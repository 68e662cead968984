using System.Text.Json;

namespace MeldeDor.Overlay;

/// <summary>The messages between a page's window.mp and the host: the page posts
/// <c>{k:'trigger', n:name, a:'[...]'}</c>, the arguments as the JSON text of an array, and the
/// host posts <c>{k:'call', n:name, a:[...]}</c>, the arguments as the array itself.</summary>
internal static class PageMessages
{
    /// <summary>The call message, or null when the arguments are not a JSON array.</summary>
    public static string? BuildCall(string name, string argsJson)
    {
        if (!TryArray(argsJson, out var args)) return null;
        return "{\"k\":\"call\",\"n\":" + JsonSerializer.Serialize(name) + ",\"a\":" + args + "}";
    }

    public static bool TryParseTrigger(string json, out string name, out string argsJson)
    {
        name = argsJson = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            if (m.ValueKind != JsonValueKind.Object ||
                !m.TryGetProperty("k", out var k) || k.ValueKind != JsonValueKind.String || k.GetString() != "trigger" ||
                !m.TryGetProperty("n", out var n) || n.ValueKind != JsonValueKind.String ||
                !m.TryGetProperty("a", out var a) || a.ValueKind != JsonValueKind.String ||
                !TryArray(a.GetString()!, out var args))
                return false;
            name = n.GetString()!;
            argsJson = args;
            return true;
        }
        catch (JsonException) { return false; }
    }

    // the array's own JSON text, when the text is one array and nothing else
    private static bool TryArray(string json, out string array)
    {
        array = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;
            array = doc.RootElement.GetRawText();
            return true;
        }
        catch (JsonException) { return false; }
    }
}
