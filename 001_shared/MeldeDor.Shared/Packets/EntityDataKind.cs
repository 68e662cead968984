namespace MeldeDor.Shared.Packets;

// Which entity a replicated key belongs to.
public enum EntityDataKind : byte
{
	/// <summary>
	/// Numbering starts at 1, so 0 matches no kind.
	/// </summary>
	Player = 1,
	Vehicle = 2,
	Ped = 3,
	Object = 4,
	Blip = 5,
	Marker = 6,
	Label = 7,
	Checkpoint = 8,
	Dummy = 9,
}
