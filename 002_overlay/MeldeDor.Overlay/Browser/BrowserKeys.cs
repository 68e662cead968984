using System.Text;
using System.Text.Json;

namespace MeldeDor.Overlay;

/// <summary>A key the hook took, as the DevTools protocol's Input.dispatchKeyEvent wants it:
/// its virtual key, its DOM code from the scancode, its DOM key, and the text the player's
/// keyboard layout makes of it.</summary>
internal static class BrowserKeys
{
    /// <summary>VK_PACKET: a composed character, its UCS-2 code in the scan field.</summary>
    public const uint VkPacket = 0xE7;

    /// <summary>The parameters of Input.dispatchKeyEvent for one key, in the layout given.</summary>
    public static string Dispatch(KeyInput k, nint hkl)
    {
        // A press types, and leaves a dead key in the layout's state for the next press; a
        // release types nothing. Either is named by what the key makes with Shift alone, when it
        // typed nothing itself (a release, Ctrl+A), so a page sees the same key both ways.
        var text = k.Down ? Printable(Typed(k, k.Modifiers, 0, hkl)) : "";
        var key = Named(k.Vk) ?? (text.Length > 0 ? text : Printable(Typed(k, k.Modifiers & 8, 4, hkl)));
        return JsonSerializer.Serialize(new
        {
            type = !k.Down ? "keyUp" : text.Length > 0 ? "keyDown" : "rawKeyDown",
            modifiers = k.Modifiers,
            windowsVirtualKeyCode = k.Vk switch { 0xA0 or 0xA1 => 0x10, 0xA2 or 0xA3 => 0x11, 0xA4 or 0xA5 => 0x12, var v => (int)v },
            nativeVirtualKeyCode = (int)k.Vk,
            code = Code(k.Scan, k.Extended),
            key = key.Length > 0 ? key : "Unidentified",
            text,
            unmodifiedText = text,
            autoRepeat = k.Repeat,
            isKeypad = k.Vk is >= 0x60 and <= 0x6F || (k.Vk == 0x0D && k.Extended),
        });
    }

    // What the layout types for the key with these modifiers held and the lock keys as they
    // stand; flags 4 leaves the layout's dead-key state alone.
    private static string Typed(KeyInput k, int modifiers, uint flags, nint hkl)
    {
        var state = new byte[256];
        if ((modifiers & 8) != 0) state[0x10] = 0x80;
        if ((modifiers & 2) != 0) state[0x11] = 0x80;
        if ((modifiers & 1) != 0) state[0x12] = 0x80;
        state[0x14] = (byte)(Win32.GetKeyState(0x14) & 1);
        state[0x90] = (byte)(Win32.GetKeyState(0x90) & 1);
        var buf = new StringBuilder(8);
        var n = Win32.ToUnicodeEx(k.Vk, k.Scan, state, buf, buf.Capacity, flags, hkl);
        return n > 0 ? buf.ToString(0, Math.Min(n, buf.Length)) : "";  // nothing, or a dead key
    }

    // Control characters are keys, not text; Enter alone types its carriage return.
    private static string Printable(string typed) => typed == "\r" || !typed.Any(char.IsControl) ? typed : "";

    private static string? Named(uint vk) => vk switch
    {
        0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x10 or 0xA0 or 0xA1 => "Shift",
        0x11 or 0xA2 or 0xA3 => "Control", 0x12 or 0xA4 or 0xA5 => "Alt", 0x13 => "Pause",
        0x14 => "CapsLock", 0x1B => "Escape", 0x21 => "PageUp", 0x22 => "PageDown", 0x23 => "End",
        0x24 => "Home", 0x25 => "ArrowLeft", 0x26 => "ArrowUp", 0x27 => "ArrowRight", 0x28 => "ArrowDown",
        0x2C => "PrintScreen", 0x2D => "Insert", 0x2E => "Delete", 0x5B or 0x5C => "Meta",
        0x5D => "ContextMenu", >= 0x70 and <= 0x87 => "F" + (vk - 0x6F), 0x90 => "NumLock", 0x91 => "ScrollLock",
        _ => null,
    };

    // Scancode set 1, as the hook reports it, to the DOM's code names.
    private static readonly string[] Codes =
    [
        "", "Escape", "Digit1", "Digit2", "Digit3", "Digit4", "Digit5", "Digit6", "Digit7", "Digit8", "Digit9", "Digit0",
        "Minus", "Equal", "Backspace", "Tab", "KeyQ", "KeyW", "KeyE", "KeyR", "KeyT", "KeyY", "KeyU", "KeyI", "KeyO", "KeyP",
        "BracketLeft", "BracketRight", "Enter", "ControlLeft", "KeyA", "KeyS", "KeyD", "KeyF", "KeyG", "KeyH", "KeyJ", "KeyK",
        "KeyL", "Semicolon", "Quote", "Backquote", "ShiftLeft", "Backslash", "KeyZ", "KeyX", "KeyC", "KeyV", "KeyB", "KeyN",
        "KeyM", "Comma", "Period", "Slash", "ShiftRight", "NumpadMultiply", "AltLeft", "Space", "CapsLock", "F1", "F2", "F3",
        "F4", "F5", "F6", "F7", "F8", "F9", "F10", "NumLock", "ScrollLock", "Numpad7", "Numpad8", "Numpad9", "NumpadSubtract",
        "Numpad4", "Numpad5", "Numpad6", "NumpadAdd", "Numpad1", "Numpad2", "Numpad3", "Numpad0", "NumpadDecimal", "", "",
        "IntlBackslash", "F11", "F12",
    ];

    private static string Code(uint scan, bool extended) => (extended, scan) switch
    {
        (true, 0x1C) => "NumpadEnter", (true, 0x1D) => "ControlRight", (true, 0x35) => "NumpadDivide",
        (true, 0x37) => "PrintScreen", (true, 0x38) => "AltRight", (true, 0x47) => "Home", (true, 0x48) => "ArrowUp",
        (true, 0x49) => "PageUp", (true, 0x4B) => "ArrowLeft", (true, 0x4D) => "ArrowRight", (true, 0x4F) => "End",
        (true, 0x50) => "ArrowDown", (true, 0x51) => "PageDown", (true, 0x52) => "Insert", (true, 0x53) => "Delete",
        (true, 0x45) => "NumLock", (true, 0x5B) => "MetaLeft", (true, 0x5C) => "MetaRight", (true, 0x5D) => "ContextMenu",
        (false, < 0x59) => Codes[scan],
        _ => "",
    };
}
