using System.Text.RegularExpressions;

namespace MeldeDor.Server.Network;

/// <summary>
/// Turns the serial a client sent into the one form the server remembers it by: sixty-four lowercase hexadecimal
/// characters, or nothing at all. A serial queue keys a player by its serial, and two spellings of the same hashes
/// to the same value, so without this one player could queue under two keys. Unparseable is a distinct outcome rather
/// than a third answer packed into an empty string, which an empty string would also be.
/// </summary>
public static class SerialFormat
{
    /// <summary>
    /// \z rather than $ so a trailing newline cannot pass. Without IgnoreCase only lowercase
    /// matches, so callers rely on the lowering below.
    /// </summary>
    private static readonly Regex Valid = new("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// True together with the form to store: empty for absent or empty, the normalised text otherwise.
    /// False with an empty form for anything that is not a hash.
    /// </summary>
    public static bool TryNormalise(string? raw, out string serial)
    {
        serial = string.Empty;
        if (string.IsNullOrEmpty(raw))
        {
            return true;
        }

        // Invariant casing stays the same under every culture, so "AB" and "ab" are stored under
        // one key.
        string lower = raw.ToLowerInvariant();
        if (!Valid.IsMatch(lower))
        {
            return false;
        }

        serial = lower;
        return true;
    }
}
