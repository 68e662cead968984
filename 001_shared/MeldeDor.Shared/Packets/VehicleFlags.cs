/*
 * Vehicle state bits in a ushort; bits 0-11 are used and 12-15 are free.
 */
namespace MeldeDor.Shared.Packets;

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
	Submerged = 1 << 11,
}
