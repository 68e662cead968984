namespace MeldeDor.Client.Sync;

/// <summary>
/// Translates between the byte the server publishes for a weapon and the hash
/// the game uses for it.
/// </summary>
internal static class Weapons
{
    static readonly Dictionary<byte, uint> ToGameTable = [];
    static readonly Dictionary<uint, byte> ToServerTable = [];

    public static uint ToGame(byte handEquipment)
    {
        return handEquipment != 0 && ToGameTable.TryGetValue(handEquipment, out uint h) ? h : 0;
    }

    public static byte ToServer(uint weaponHash)
    {
        return weaponHash != 0 && ToServerTable.TryGetValue(weaponHash, out byte b) ? b : (byte)0;
    }

    /// <summary>Records one pairing in both directions.</summary>
    public static void Map(byte handEquipment, uint weaponHash)
    {
        ToGameTable[handEquipment] = weaponHash;
        ToServerTable[weaponHash] = handEquipment;
    }
}
