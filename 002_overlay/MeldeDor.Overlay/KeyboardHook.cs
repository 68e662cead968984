using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MeldeDor.Overlay;

/// Keyboard capture while the overlay holds focus, as a `WH_KEYBOARD_LL`
/// hook.
///
/// The hook traps keys only while it is installed, and a trapped key is
/// forwarded asynchronously and swallowed by returning 1 ("non-zero halts
/// processing"). Nothing synchronous runs inside the hook, and a watchdog
/// lifts the hook when the overlay's thread stops stamping its heartbeat.
internal sealed class KeyboardHook : IDisposable
{
	/// A thread silent past this many milliseconds gets the hook lifted.
	public const int HeartbeatLimitMs = 1500;

	/// Outstanding handoffs, a backstop behind the heartbeat: past this
	/// many, keys pass through to the game rather than queue without
	/// bound against a listener that stopped completing.
	public const int MaxPending = 64;

	private const int WhKeyboardLl = 13;
	private const uint LlkhfExtended = 0x01;
	private const uint LlkhfAltDown = 0x20;

	private readonly Action<string> _trace;
	private readonly Action<Action> _post;
	private readonly Action<KeyInput> _deliver;
	private readonly Action _released;
	private readonly Win32.HookProc _proc;
	private nint _hook;
	private int _modifiers;
	private readonly HashSet<uint> _down = [];
	private int _pending;
	private long _heartbeat;
	private long _forwarded;
	private long _passed;
	private Timer? _watchdog;

	public KeyboardHook(
		Action<string> trace, Action<Action> post, Action<KeyInput> deliver,
		Action released)
	{
		_trace = trace;
		_post = post;
		_deliver = deliver;
		_released = released;
		_proc = Callback;
	}

	/// Whether the hook is currently installed.
	public bool Installed => Volatile.Read(ref _hook) != 0;

	/// The count of keys forwarded to the worker, for the removal trace.
	public long Forwarded => Interlocked.Read(ref _forwarded);

	/// Stamps the heartbeat the watchdog reads.
	public void Beat()
	{
		Interlocked.Exchange(ref _heartbeat, Environment.TickCount64);
	}

	public void Install(string why)
	{
		if (Installed)
			return;
		Beat();
		// Fresh capture: modifier and held-key state from before this
		// install is dropped.
		_modifiers = 0;
		_down.Clear();
		var h = Win32.SetWindowsHookExW(WhKeyboardLl, _proc, Win32.GetModuleHandleW(null), 0);
		if (h == 0)
		{
			_trace?.Invoke(
				$"keyboard hook: install failed ({Marshal.GetLastWin32Error()})");
			return;
		}
		Volatile.Write(ref _hook, h);
		// The hook is attributed to the overlay's thread, so that
		// thread's health is probed from outside it, by a timer on the
		// thread pool.
		_watchdog?.Dispose();
		_watchdog = new Timer(_ => Watch(), null, 500, 500);
		_trace?.Invoke($"keyboard hook: installed ({why})");
	}

	public void Remove(string why)
	{
		_watchdog?.Dispose();
		_watchdog = null;
		var h = Interlocked.Exchange(ref _hook, 0);
		if (h == 0)
			return;
		Win32.UnhookWindowsHookEx(h);
		_trace?.Invoke(
			$"keyboard hook: removed ({why}); forwarded {Forwarded}, " +
			$"passed on {Interlocked.Read(ref _passed)}");
		// Keys still held when the hook goes will never have their
		// releases forwarded, so the released callback clears them.
		if (_down.Count > 0)
		{
			_down.Clear();
			_post(_released);
		}
	}

	/// Lifts the hook when the heartbeat has been silent past the limit.
	private void Watch()
	{
		var silent = unchecked(Environment.TickCount64
			- Interlocked.Read(ref _heartbeat));
		if (silent > HeartbeatLimitMs)
		{
			var h = Interlocked.Exchange(ref _hook, 0);
			if (h != 0)
			{
				Win32.UnhookWindowsHookEx(h);
				_trace?.Invoke(
					$"keyboard hook: WATCHDOG removed it, the overlay's thread" +
					$" was silent for {silent} ms");
				// as in Remove, which then finds the hook already gone
				if (_down.Count > 0)
				{
					_down.Clear();
					_post(_released);
				}
			}
		}
	}

	private nint Callback(int code, nint wParam, nint lParam)
	{
		try
		{
			if (code >= 0 && Installed)
			{
				var s = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
				var msg = (uint)wParam;
				var down = msg is Win32.WmKeydown or Win32.WmSyskeydown;
				if (OnKey(s.Vk, s.Scan, s.Flags, down))
					return 1;
			}
		}
		catch
		{
			// A hook that throws passes the key untouched: a bug here
			// must not become a wedged keyboard.
		}
		return Win32.CallNextHookEx(0, code, wParam, lParam);
	}

	/// The whole decision for one event, separated so a test drives it
	/// without a physical keyboard: returns whether to swallow.
	public bool OnKey(uint vk, uint scan, uint flags, bool down)
	{
		Beat();
		if (Volatile.Read(ref _pending) >= MaxPending)
		{
			Interlocked.Increment(ref _passed);
			return false;
		}
		if (vk is 0x5B or 0x5C) // Win keys
		{
			Interlocked.Increment(ref _passed);
			return false;
		}
		if (vk == BrowserKeys.VkPacket) // composed text, flows as a character
		{
			Interlocked.Increment(ref _pending);
			Interlocked.Increment(ref _forwarded);
			var packet = new KeyInput(vk, scan, false, down, false, _modifiers);
			_post(() =>
			{
				Interlocked.Decrement(ref _pending);
				_deliver(packet);
			});
			return true;
		}
		var isMod = vk is (>= 0x10 and <= 0x12) or (>= 0xA0 and <= 0xA5);
		var alt = (flags & LlkhfAltDown) != 0 || (_modifiers & 1) != 0;
		var ctrl = (_modifiers & 2) != 0;
		var altChord = alt && vk is 0x09 or 0x1B or 0x73;
		var ctrlEsc = ctrl && vk == 0x1B;
		if (altChord || ctrlEsc)
		{
			Interlocked.Increment(ref _passed);
			return false;
		}
		// A press of a key already held down is a repeat; a release of a
		// key never seen going down passes on untouched.
		var repeat = false;
		if (down)
			repeat = !_down.Add(vk);
		else if (!_down.Remove(vk) && !isMod)
		{
			Interlocked.Increment(ref _passed);
			return false;
		}
		if (isMod)
		{
			// Modifiers are tracked here and still pass through to the
			// game.
			var bit = vk == 0x10 || vk is >= 0xA0 and <= 0xA1
				? 8
				: vk == 0x11 || vk is >= 0xA2 and <= 0xA3
					? 2
					: 1;
			_modifiers = down ? _modifiers | bit : _modifiers & ~bit;
		}
		var key = new KeyInput(
			vk, scan, (flags & LlkhfExtended) != 0, down, repeat, _modifiers);
		Interlocked.Increment(ref _pending);
		Interlocked.Increment(ref _forwarded);
		_post(() =>
		{
			Interlocked.Decrement(ref _pending);
			_deliver(key);
		});
		return !isMod;
	}

	/// Runs one synthetic keyboard event through the real hook entry,
	/// for tests: the same swallow or pass-through a physical press
	/// takes, by the same code. False when no hook is installed.
	public bool Simulate(uint vk, uint scan, uint flags, bool down)
	{
		if (!Installed)
			return false;
		var mem = Marshal.AllocHGlobal(Marshal.SizeOf<KbdLlHookStruct>());
		try
		{
			Marshal.StructureToPtr(
				new KbdLlHookStruct { Vk = vk, Scan = scan, Flags = flags },
				mem, false);
			return Callback(0, down ? Win32.WmKeydown : Win32.WmKeyup, mem) == 1;
		}
		finally
		{
			Marshal.FreeHGlobal(mem);
		}
	}

	public void Dispose()
	{
		Remove("disposed");
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct KbdLlHookStruct
	{
		public uint Vk, Scan, Flags, Time;
		public nuint Extra;
	}
}
