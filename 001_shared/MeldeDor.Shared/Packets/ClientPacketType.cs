/*
 * Byte tags for client-to-server packet kinds. Values start at 1 and skip 9, so 0 and 9 match no
 * kind.
 */
namespace MeldeDor.Shared.Packets;

public enum ClientPacketType : byte
{
    PlayerState = 1,
    Chat = 2,
    Command = 3,
    HitReport = 4,
    PlayerReady = 5,
    ClientEvent = 6,
    PlayerLook = 7,
    VehicleLook = 8,
    VehicleState = 10,
    VehicleEnter = 11,
    VehicleExit = 12,
    VehicleOwnerRequest = 13,
    VehicleOwnerRelease = 14,
    VehicleStartEnter = 15,
    VehicleStartExit = 16,
}
