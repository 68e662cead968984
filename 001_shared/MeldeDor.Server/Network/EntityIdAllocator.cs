namespace MeldeDor.Server.Network;

/// <summary>
/// Hands out entity ids: a client-supplied id is kept, otherwise the server assigns the
/// next id from its own range.
/// </summary>
internal sealed class EntityIdAllocator
{
    /// <summary>The start of the server-owned id range.</summary>
    public const uint ServerRangeBase = 0x40000000;

    /// <summary>
    /// A client id of 0 means "none given". Server ids start at 0x40000000 and increase by one per
    /// call: 0x40000000, then 0x40000001, and so on.
    /// </summary>
    public uint Resolve(uint clientId) => clientId > 0 ? clientId : nextServerId++;

    public static bool IsServerAllocated(uint id) => id >= ServerRangeBase;

    private uint nextServerId = ServerRangeBase;
}
