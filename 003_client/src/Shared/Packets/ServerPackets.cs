namespace MeldeDor.Shared.Packets;

public enum ServerPacketType : byte
{
    Welcome = 100,
    PlayerJoin = 101,
    PlayerLeave = 102,
    PlayersState = 103,
    Teleport = 104,
    HealthUpdate = 105,
    ChatMessage = 106,
    ServerEvent = 107,
    PlayerStreamIn = 108,
    PlayerStreamOut = 109,
    VehicleSpawn = 110,
    VehicleDestroy = 111,
    VehiclesState = 112,
    VehicleOwnerChange = 113,
    VehicleStreamIn = 114,
    VehicleStreamOut = 115,
    VehicleSeatGranted = 116,
    ObjectStreamIn = 120,
    ObjectStreamOut = 121,
    ObjectDestroy = 122,
    ObjectUpdate = 123,
    DimensionChange = 124,
    InitComplete = 125,
    PedStreamIn = 130,
    PedStreamOut = 131,
    PedDestroy = 132,
    PedUpdate = 133,
    EntityData = 135,
    WorldStreamIn = 136,
    WorldStreamOut = 137,
    IplRequest = 140,
    IplRemove = 141,
    WorldState = 142,
    DummyCreate = 143,
    DummyDestroy = 144,
    Redirect = 150
}

public enum EntityDataKind : byte
{
    Player = 1,
    Vehicle = 2,
    Ped = 3,
    Object = 4,
    Blip = 5,
    Marker = 6,
    Label = 7,
    Checkpoint = 8,
    Dummy = 9
}
