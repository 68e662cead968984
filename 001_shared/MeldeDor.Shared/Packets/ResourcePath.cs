using System;
namespace MeldeDor.Shared.Packets;

/// <summary>
/// The safety rule for a resource path that arrives as data rather than having been compiled
/// in: a relative path with '/' separators, no device names, and nothing a file opener would
/// read differently from the name as written.
///
/// Case is not touched.
/// </summary>
public static class ResourcePath
{
    /// <summary>The longest path accepted.</summary>
    public const int MaxLength = 240;

    private const string BadChars = "<>:\"|?*\\";

    /// <summary>True when the path is safe to pass straight through to a file opener.</summary>
    public static bool IsSafe(string path)
    {
        if (string.IsNullOrEmpty(path) || (path.Length > MaxLength)) return false;
        if (path[0] == '/') return false;
        // Control characters, DEL and the reserved characters, backslash included, are refused,
        // which leaves '/' as the only separator.
        foreach (var c in path) if ((c < ' ') || (c == 127) || (BadChars.IndexOf(c) >= 0)) return false;
        foreach (var segment in path.Split('/'))
        {
            // An empty segment catches '//' and a trailing '/'. Windows drops trailing dots and
            // spaces from a name, so "a." would open "a"; ".." is caught by the trailing dot.
            if ((segment.Length == 0) || (segment == ".") || segment.EndsWith('.') || segment.EndsWith(' '))
                return false;
            // A device name in any segment opens the device, not a file.
            if (IsDeviceName(segment)) return false;
        }
        return true;
    }

    /// <summary>
    /// The reserved names are decided by the part before the first dot: Windows takes `NUL.png`
    /// for a device too. COM0-9 and LPT0-9 count as well; other digit forms are not checked.
    /// </summary>
    private static bool IsDeviceName(string segment)
    {
        var dot = segment.IndexOf('.');
        // TrimEnd because "NUL .txt" still names the device; upper-cased because device names
        // match in any case.
        var name = (dot < 0 ? segment : segment[..dot]).TrimEnd(' ').ToUpperInvariant();
        if (name is "CON" or "PRN" or "AUX" or "NUL") return true;
        if ((name.Length == 4) && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)))
        {
            var digit = name[3];
            return digit is >= '0' and <= '9';
        }
        return false;
    }
}
