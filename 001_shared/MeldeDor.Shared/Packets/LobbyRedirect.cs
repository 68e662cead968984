using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// A lobby redirect's destination port, carried in the redirect's disconnect additionalData.
/// </summary>
public static class LobbyRedirect
{
    /// <summary>False when there is no announcement.</summary>
    public static bool TryParse(DisconnectReason reason, NetDataReader additionalData, out ushort targetPort)
    {
        targetPort = 0;
        // Other disconnect reasons never yield a port here.
        if (reason is not (DisconnectReason.RemoteConnectionClose or DisconnectReason.ConnectionRejected))
            return false;
        if (additionalData is null || additionalData.AvailableBytes < 2)
            return false;
        // This consumes two bytes. A kick notice's leading 0 lands here and reads as no redirect.
        targetPort = additionalData.GetUShort(); // 0 = no port announced
        return targetPort != 0;
    }
}
