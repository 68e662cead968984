using System.Numerics;
using System.Runtime.CompilerServices;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public enum ClientPacketType : byte
{
    PlayerState = 0x01,
    Chat = 0x02,
    Command = 0x03,
    HitReport = 0x04,
    PlayerReady = 0x05,
    ClientEvent = 0x06,
    PlayerLook = 0x07,
    VehicleLook = 0x08,
    VehicleState = 0x0A,
    VehicleEnter = 0x0B,
    VehicleExit = 0x0C,
    VehicleOwnerRequest = 0x0D,
    VehicleOwnerRelease = 0x0E,
    VehicleStartEnter = 0x0F,
    VehicleStartExit = 0x10
}

[Flags]
public enum PlayerFlags : byte
{
    None = 0x00,
    IsGrounded = 0x01,
    IsSprinting = 0x02,
    IsCrouching = 0x04,
    IsStrafing = 0x08,
    IsDead = 0x10,
    IsAiming = 0x20,
    IsReloading = 0x40,
    IsShooting = 0x80
}

public enum BodyPart : byte
{
    Torso = 0,
    Head = 1,
    Arm = 2,
    Leg = 3
}

[Flags]
public enum VehicleFlags : ushort
{
    None = 0,
    EngineOn = 1 << 0,
    LightsOn = 1 << 1,
    DoorsLocked = 1 << 2,
    DoorFL = 1 << 3,
    DoorFR = 1 << 4,
    DoorRL = 1 << 5,
    DoorRR = 1 << 6,
    Hood = 1 << 7,
    Trunk = 1 << 8,
    SirenOn = 1 << 9,
    Destroyed = 1 << 10,
    Submerged = 1 << 11
}
