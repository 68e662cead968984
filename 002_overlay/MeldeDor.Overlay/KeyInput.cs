namespace MeldeDor.Overlay;

/// One key the low-level hook took. `Modifiers` holds the keys held with
/// it: Alt 1, Ctrl 2, Shift 8 (the bits the DevTools protocol uses too).
/// For VK_PACKET, `Scan` is the UCS-2 code of the character.
public readonly record struct KeyInput(
	uint Vk, uint Scan, bool Extended, bool Down, bool Repeat, int Modifiers);
