namespace MeldeDor.Server.Network;

/// <summary>The base64url text of a lobby token's parts and signatures (RFC 7515, unpadded).</summary>
public static class Base64Url
{
    /// <summary>The bytes, or null when the text is null or not base64url.</summary>
    public static byte[]? Decode(string? text)
    {
        if (text is null) return null;
        try
        {
            return System.Buffers.Text.Base64Url.DecodeFromChars(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
