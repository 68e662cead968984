using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

/// <summary>
/// Server signals that initialization is complete. The packet has no body.
/// </summary>
public struct InitCompletePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.InitComplete;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
    }

    /// <summary>
    /// The body is empty, so nothing is read and the default value is returned.
    /// </summary>
    public static InitCompletePacket Deserialize(NetDataReader reader) => default;
}
