using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MeldeDor.Client;

/// <summary>
/// What the scripts' tick says about the machine: whether the game (or this core) is in front, how
/// long the player has been idle, the game's memory, the ping and the server. Sampled once a
/// second; a tick between samples carries none.
/// </summary>
internal sealed class SystemState
{
    const ulong EveryMs = 1000;

    readonly Func<uint> _foregroundPid;
    readonly Func<ulong?> _idleMs;
    readonly Func<uint, long?> _memoryOf;
    ulong? _sampledAt;

    /// <param name="foregroundPid">The process in front, 0 when unknown; null asks the OS.</param>
    /// <param name="idleMs">Milliseconds since the last user input, null when unknown; null asks the OS.</param>
    /// <param name="memoryOf">A process's working set in bytes; null asks the OS.</param>
    public SystemState(Func<uint>? foregroundPid, Func<ulong?>? idleMs, Func<uint, long?>? memoryOf)
    {
        _foregroundPid = foregroundPid ?? ChatKeyPoll.ForegroundPid;
        _idleMs = idleMs ?? IdleMs;
        _memoryOf = memoryOf ?? WorkingSet;
    }

    /// <summary>A sample when one is due, else null.</summary>
    public object? Next(ulong now, uint gamePid, uint ownPid, int pingMs, string server)
    {
        if (_sampledAt is { } at && now - at < EveryMs)
        {
            return null;
        }

        _sampledAt = now;
        var front = _foregroundPid();
        return new
        {
            focused = front == 0 ? (bool?)null : front == gamePid || front == ownPid,
            idleMs = _idleMs(),
            gameMemory = gamePid == 0 ? null : _memoryOf(gamePid),
            ping = pingMs,
            server,
        };
    }

    static long? WorkingSet(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.WorkingSet64;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    static ulong? IdleMs()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info) ? (uint)Environment.TickCount - info.Time : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);
}
