using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// A kick's reason, carried in the disconnect's additionalData. Peers that send nothing
/// parse as no notice. Layout: a u16 that is 0 for a kick, then the code and the text as
/// length-prefixed strings, LiteNetLib's own String wire form.
/// </summary>
public static class KickNotice
{
    public static void Write(NetDataWriter writer, string code, string text = "")
    {
        // The leading 0 marks a kick. LobbyRedirect reads the same u16 as a port and treats 0 as
        // no port, so a kick notice never parses as a redirect.
        writer.Put((ushort)0);
        // A null code falls back to "kicked". An empty code is written as it is, and TryParse then
        // rejects the notice.
        writer.Put(code ?? "kicked");
        writer.Put(text ?? string.Empty);
    }

    /// <summary>False when there is no notice or the leading u16 is not 0.</summary>
    public static bool TryParse(DisconnectReason reason, NetDataReader additionalData, out string code, out string text)
    {
        code = string.Empty;
        text = string.Empty;
        if (reason is not (DisconnectReason.RemoteConnectionClose or DisconnectReason.ConnectionRejected))
            return false;
        if (additionalData is null || additionalData.AvailableBytes < 2)
            return false;
        // The u16 is peeked, not read, so a payload that is not a kick is left unconsumed.
        if (additionalData.PeekUShort() != 0)
            return false; // not a kick notice
        additionalData.GetUShort();
        if (!additionalData.TryGetString(out string parsed) || string.IsNullOrEmpty(parsed))
            return false;
        code = parsed;
        // The text is optional: a notice that ends after the code still parses, with empty text.
        text = additionalData.TryGetString(out string message) ? message ?? string.Empty : string.Empty;
        return true;
    }
}
