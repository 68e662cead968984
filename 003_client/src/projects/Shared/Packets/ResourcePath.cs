using System;

namespace MeldeDor.Shared.Packets;

//Validation for a resource-relative source path: no drive, UNC, rooted, or ".." segment and a
//bounded length
public static class ResourcePath
{
    public const int MaxLength = 240;

    //<>:"|?* \ alone make a segment unusable as a disk path on Linux or Windows. Windows also
    //strips a trailing dot or space and reserves a set of device names, so a segment that passes
    //the character test is checked for those too. Control bytes (0x00-0x1F, 0x7F) are rejected
    //as well
    private const string BadChars = "<>:\"|?*\\";

    public static bool IsSafe(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > MaxLength || path[0] == '/')
        {
            return false;
        }

        foreach (char c in path)
        {
            if (c < 0x20 || c == 0x7F || BadChars.IndexOf(c) >= 0)
            {
                return false;
            }
        }

        foreach (string segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == ".."
                || segment.EndsWith('.') || segment.EndsWith(' ')
                || IsDeviceName(segment))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsDeviceName(string segment)
    {
        int dot = segment.IndexOf('.');
        string stem = (dot < 0 ? segment : segment.Substring(0, dot)).TrimEnd(' ').ToUpperInvariant();
        if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL")
        {
            return true;
        }

        return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
            && stem[3] >= '0' && stem[3] <= '9';
    }
}
