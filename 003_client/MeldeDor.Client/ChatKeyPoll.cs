using System.Runtime.InteropServices;

namespace MeldeDor.Client;

/// <summary>
/// The keys pressed while the chat line is open: the game's input is frozen then, so the keys are
/// polled from the OS and handed to the scripts. Only while the game or this core is in front, and
/// only a press seen after the line opened. Where the OS gives no key state, none.
/// </summary>
internal sealed class ChatKeyPoll
{
    // The virtual-key codes polled: backspace up to the last OEM key, no mouse buttons.
    const int FirstKey = 0x08, LastKey = 0xFE;

    readonly Func<int, bool>? _isDown;
    readonly bool[] _down = new bool[LastKey + 1];
    bool _armed;

    /// <param name="isDown">Whether a virtual key is down; null reads the OS's key state where it has one.</param>
    public ChatKeyPoll(Func<int, bool>? isDown) =>
        _isDown = isDown ?? (OperatingSystem.IsWindows() ? vk => (GetAsyncKeyState(vk) & 0x8000) != 0 : null);

    /// <summary>The keys that went down since the last poll.</summary>
    public IEnumerable<int> Poll(bool typing, uint foregroundPid, uint[] ownPids)
    {
        if (_isDown is null || !typing || foregroundPid == 0 || Array.IndexOf(ownPids, foregroundPid) < 0)
        {
            _armed = false;
            return [];
        }

        var pressed = new List<int>();
        for (var vk = FirstKey; vk <= LastKey; vk++)
        {
            var down = _isDown(vk);
            if (down && !_down[vk] && _armed)
            {
                pressed.Add(vk);
            }

            _down[vk] = down;
        }

        // The first poll only learns what is held already: the key that opened the line is not a press.
        _armed = true;
        return pressed;
    }

    /// <summary>The process owning the window in front, or 0 where the OS does not say.</summary>
    public static uint ForegroundPid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        return pid;
    }

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
}
