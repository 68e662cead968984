using System.Numerics;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public struct WorldStreamInPacket : IServerPacket
{
    public EntityDataKind Kind;
    public uint Id;
    public Vector3 Position;

    public ServerPacketType ServerType => ServerPacketType.WorldStreamIn;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put((byte)Kind);
        writer.Put(Id);
        writer.PutVector3(Position);
    }

    public static WorldStreamInPacket Deserialize(NetDataReader reader) => new WorldStreamInPacket
    {
        Kind = (EntityDataKind)reader.GetByte(),
        Id = reader.GetUInt(),
        Position = reader.GetVector3()
    };
}

public struct WorldStreamOutPacket : IServerPacket
{
    public EntityDataKind Kind;
    public uint Id;

    public ServerPacketType ServerType => ServerPacketType.WorldStreamOut;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put((byte)Kind);
        writer.Put(Id);
    }

    public static WorldStreamOutPacket Deserialize(NetDataReader reader) => new WorldStreamOutPacket
    {
        Kind = (EntityDataKind)reader.GetByte(),
        Id = reader.GetUInt()
    };
}

public struct ObjectStreamInPacket : IServerPacket
{
    public uint ObjectId;
    public string Model;
    public Vector3 Position;
    public Vector3 Rotation;

    public ServerPacketType ServerType => ServerPacketType.ObjectStreamIn;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(ObjectId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.PutVector3(Rotation);
    }

    public static ObjectStreamInPacket Deserialize(NetDataReader reader) => new ObjectStreamInPacket
    {
        ObjectId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Rotation = reader.GetVector3()
    };
}

public struct ObjectStreamOutPacket : IServerPacket
{
    public uint ObjectId;

    public ServerPacketType ServerType => ServerPacketType.ObjectStreamOut;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(ObjectId);

    public static ObjectStreamOutPacket Deserialize(NetDataReader reader) => new ObjectStreamOutPacket
    {
        ObjectId = reader.GetUInt()
    };
}

public struct ObjectDestroyPacket : IServerPacket
{
    public uint ObjectId;

    public ServerPacketType ServerType => ServerPacketType.ObjectDestroy;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(ObjectId);

    public static ObjectDestroyPacket Deserialize(NetDataReader reader) => new ObjectDestroyPacket
    {
        ObjectId = reader.GetUInt()
    };
}

public struct ObjectUpdatePacket : IServerPacket
{
    public uint ObjectId;
    public Vector3 Position;
    public Vector3 Rotation;

    public ServerPacketType ServerType => ServerPacketType.ObjectUpdate;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(ObjectId);
        writer.PutVector3(Position);
        writer.PutVector3(Rotation);
    }

    public static ObjectUpdatePacket Deserialize(NetDataReader reader) => new ObjectUpdatePacket
    {
        ObjectId = reader.GetUInt(),
        Position = reader.GetVector3(),
        Rotation = reader.GetVector3()
    };
}

public struct PedStreamInPacket : IServerPacket
{
    public uint PedId;
    public string Model;
    public Vector3 Position;
    public float Heading;
    public bool Invincible;
    public bool Frozen;

    public ServerPacketType ServerType => ServerPacketType.PedStreamIn;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PedId);
        writer.Put(Model);
        writer.PutVector3(Position);
        writer.Put(Heading);
        writer.Put(Invincible);
        writer.Put(Frozen);
    }

    public static PedStreamInPacket Deserialize(NetDataReader reader) => new PedStreamInPacket
    {
        PedId = reader.GetUInt(),
        Model = reader.GetString(),
        Position = reader.GetVector3(),
        Heading = reader.GetFloat(),
        Invincible = reader.GetBool(),
        Frozen = reader.GetBool()
    };
}

public struct PedStreamOutPacket : IServerPacket
{
    public uint PedId;

    public ServerPacketType ServerType => ServerPacketType.PedStreamOut;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(PedId);

    public static PedStreamOutPacket Deserialize(NetDataReader reader) => new PedStreamOutPacket
    {
        PedId = reader.GetUInt()
    };
}

public struct PedDestroyPacket : IServerPacket
{
    public uint PedId;

    public ServerPacketType ServerType => ServerPacketType.PedDestroy;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(PedId);

    public static PedDestroyPacket Deserialize(NetDataReader reader) => new PedDestroyPacket
    {
        PedId = reader.GetUInt()
    };
}

public struct PedUpdatePacket : IServerPacket
{
    public uint PedId;
    public Vector3 Position;
    public float Heading;

    public ServerPacketType ServerType => ServerPacketType.PedUpdate;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(PedId);
        writer.PutVector3(Position);
        writer.Put(Heading);
    }

    public static PedUpdatePacket Deserialize(NetDataReader reader) => new PedUpdatePacket
    {
        PedId = reader.GetUInt(),
        Position = reader.GetVector3(),
        Heading = reader.GetFloat()
    };
}

public struct IplRequestPacket : IServerPacket
{
    public string IplName;

    public ServerPacketType ServerType => ServerPacketType.IplRequest;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(IplName);

    public static IplRequestPacket Deserialize(NetDataReader reader) => new IplRequestPacket
    {
        IplName = reader.GetString()
    };
}

public struct IplRemovePacket : IServerPacket
{
    public string IplName;

    public ServerPacketType ServerType => ServerPacketType.IplRemove;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer) => writer.Put(IplName);

    public static IplRemovePacket Deserialize(NetDataReader reader) => new IplRemovePacket
    {
        IplName = reader.GetString()
    };
}

public struct WorldStatePacket : IServerPacket
{
    public uint TimeVersion;
    public byte Hour;
    public byte Minute;
    public byte Second;
    public string Weather;
    public float TransitionMs;
    public bool TrafficLocked;
    public byte TrafficState;

    public ServerPacketType ServerType => ServerPacketType.WorldState;
    public LiteNetLib.DeliveryMethod Delivery => LiteNetLib.DeliveryMethod.ReliableOrdered;

    public void SerializeBody(NetDataWriter writer)
    {
        writer.Put(TimeVersion);
        writer.Put(Hour);
        writer.Put(Minute);
        writer.Put(Second);
        writer.Put(Weather ?? string.Empty);
        writer.Put(TransitionMs);
        writer.Put(TrafficLocked);
        writer.Put(TrafficState);
    }

    public static WorldStatePacket Deserialize(NetDataReader reader) => new WorldStatePacket
    {
        TimeVersion = reader.GetUInt(),
        Hour = reader.GetByte(),
        Minute = reader.GetByte(),
        Second = reader.GetByte(),
        Weather = reader.GetString(),
        TransitionMs = reader.GetFloat(),
        TrafficLocked = reader.GetBool(),
        TrafficState = reader.GetByte()
    };
}
