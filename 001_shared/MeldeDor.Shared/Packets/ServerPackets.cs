using System.Linq;
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct DummyCreatePacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.DummyCreate;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint Id;
    public int DummyType;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(Id);
        writer.Put(DummyType);
    }
    public static DummyCreatePacket Deserialize(NetDataReader reader) => new()
    {
        Id = reader.GetUInt(),
        DummyType = reader.GetInt(),
    };
}

public struct DummyDestroyPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.DummyDestroy;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public uint Id;

    public void SerializeBody(NetDataWriter writer) => writer.Put(Id);
    public static DummyDestroyPacket Deserialize(NetDataReader reader) => new()
    {
        Id = reader.GetUInt(),
    };
}

// Entity data for the client's entity system: kind, id, ownership flag and the changes as text.
public struct EntityDataPacket : IServerPacket
{
    public ServerPacketType ServerType => ServerPacketType.EntityData;
    public DeliveryMethod Delivery => DeliveryMethod.ReliableOrdered;
    public EntityDataKind Kind;
    public uint Id;
    public bool Own;
    public string? Changes;

    public void SerializeBody(NetDataWriter writer)
    {
        // Kind travels as one byte, so EntityDataKind values must stay within 0 to 255.
        writer.Put((byte)Kind);
        writer.Put(Id);
        writer.Put(Own);
        writer.Put(Changes);
    }
    public static EntityDataPacket Deserialize(NetDataReader reader) => new()
    {
        Kind = (EntityDataKind)reader.GetByte(),
        Id = reader.GetUInt(),
        Own = reader.GetBool(),
        Changes = reader.GetString(),
    };
}

/// <summary>Player appearance wire form: three hex-encoded 64-bit cells.</summary>
public static class Look
{
    public const string DataKey = "meldedor:look";
    public const int Version = 1;

    /// <summary>Valid when the high word of c1 is <see cref="Version"/> and c2 is non-zero.</summary>
    public static bool IsValid(ulong c0, ulong c1, ulong c2) =>
        c1 >> 32 == Version && c2 != 0;

    public static string ToJson(ulong c0, ulong c1, ulong c2) =>
        $"[\"{c0:x16}\",\"{c1:x16}\",\"{c2:x16}\"]";

    /// <summary>Exactly three "xxxxxxxxxxxxxxxx" entries passing <see cref="IsValid"/>.</summary>
    public static bool TryParse(string[]? parts, out ulong c0, out ulong c1, out ulong c2)
    {
        c0 = c1 = c2 = 0;
        // The list pattern requires exactly three non-null entries. On failure, the outs may be
        // partly set.
        return parts is [{ } a, { } b, { } c]
            && TryHex(a, out c0)
            && TryHex(b, out c1)
            && TryHex(c, out c2)
            && IsValid(c0, c1, c2);
    }

    internal static bool TryHex(string? s, out ulong v)
    {
        v = 0;
        // At most sixteen digits, so the value fits in 64 bits. AllowHexSpecifier accepts bare hex
        // digits only, with no 0x prefix, sign or whitespace.
        return s is { Length: > 0 and <= 16 }
            && ulong.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier,
                              System.Globalization.CultureInfo.InvariantCulture, out v);
    }
}

/// <summary>Vehicle appearance wire form: eight hex-encoded 64-bit cells on user key "meldedor:vlook".</summary>
public static class VehicleLook
{
    public const string DataKey = "meldedor:vlook";
    public const int Cells = 8;

    /// <summary>Valid when there are <see cref="Cells"/> cells, cell 3 is non-zero, and cell 2
    /// is either 2, or 1 with cells 4 to 7 all zero.</summary>
    public static bool IsValid(ulong[] c) =>
        c.Length == Cells
        && c[3] != 0
        && (c[2] == 2 || (c[2] == 1 && c[4] == 0 && c[5] == 0 && c[6] == 0 && c[7] == 0));

    /// <summary>
    /// Writes whatever length it is given; only IsValid enforces Cells.
    /// </summary>
    public static string ToJson(ulong[] c) =>
        "[" + string.Join(",", c.Select(v => $"\"{v:x16}\"")) + "]";

    /// <summary>Exactly 4 or exactly 8 values, each a hex word, the whole passing
    /// <see cref="IsValid"/>; missing cells stay zero.</summary>
    public static bool TryParse(string[]? parts, out ulong[] c)
    {
        // Allocated first so the out is always Cells long, even when parsing fails part way
        // through.
        c = new ulong[Cells];
        // The four-value form leaves cells 4 to 7 at zero, which IsValid accepts with cell 2 as
        // either 1 or 2.
        if (parts is not ([_, _, _, _] or [_, _, _, _, _, _, _, _]))
            return false;
        for (int i = 0; i < parts.Length; i++)
            if (!Look.TryHex(parts[i], out c[i]))
                return false;
        return IsValid(c);
    }
}
