/*
 * Byte-sized damage cause; Melee is pinned to 5, skipping 3 and 4.
 */
namespace MeldeDor.Server.Network;

public enum GameDamageCause : byte
{
	Other,
	Weapon,
	Vehicle,
	Melee = 5,
}
