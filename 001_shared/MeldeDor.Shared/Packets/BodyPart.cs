/*
 * Byte-sized hit body region; Torso is the default 0.
 */
namespace MeldeDor.Shared.Packets;

public enum BodyPart : byte
{
	Torso,
	Head,
	Arm,
	Leg,
}
