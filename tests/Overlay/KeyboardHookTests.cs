using MeldeDor.Overlay;

namespace MeldeDor.Tests.Overlay;

public class KeyboardHookTests
{
    private const uint AltDown = 0x20;
    private readonly List<KeyInput> _delivered = [];
    private readonly List<Action> _queued = [];
    private bool _queue;
    private readonly KeyboardHook _hook;

    public KeyboardHookTests() =>
        _hook = new KeyboardHook(_ => { }, job => { if (_queue) _queued.Add(job); else job(); }, _delivered.Add, () => { });

    [Fact]
    public void KeysAreSwallowedAndHandedOnWithRepeatAndModifiers()
    {
        Assert.False(_hook.OnKey(0xA0, 0x2A, 0, true));       // shift: tracked, still the game's
        Assert.True(_hook.OnKey(0x41, 0x1E, 0, true));
        Assert.True(_hook.OnKey(0x41, 0x1E, 0, true));
        Assert.True(_hook.OnKey(0x41, 0x1E, 0, false));
        Assert.False(_hook.OnKey(0xA0, 0x2A, 0, false));
        Assert.True(_hook.OnKey(0x25, 0x4B, 1, true));        // an extended arrow key

        Assert.Equal(
            [new(0xA0, 0x2A, false, true, false, 8), new(0x41, 0x1E, false, true, false, 8),
             new(0x41, 0x1E, false, true, true, 8), new(0x41, 0x1E, false, false, false, 8),
             new(0xA0, 0x2A, false, false, false, 0), new(0x25, 0x4B, true, true, false, 0)],
            _delivered);
    }

    [Theory]
    [InlineData(0x5B, 0u)]        // Win
    [InlineData(0x09, AltDown)]   // Alt+Tab
    [InlineData(0x1B, AltDown)]   // Alt+Esc
    [InlineData(0x73, AltDown)]   // Alt+F4
    public void SystemChordsPassToWindows(uint vk, uint flags)
    {
        Assert.False(_hook.OnKey(vk, 0, flags, true));
        Assert.Empty(_delivered);
    }

    [Fact]
    public void CtrlEscAndStrayReleasesPass()
    {
        _hook.OnKey(0xA2, 0x1D, 0, true);
        Assert.False(_hook.OnKey(0x1B, 0x01, 0, true));       // Ctrl+Esc: the start menu
        Assert.False(_hook.OnKey(0x42, 0x30, 0, false));      // a release never seen going down
        Assert.Single(_delivered);
    }

    [Fact]
    public void ComposedCharactersFlowAsPackets()
    {
        Assert.True(_hook.OnKey(231, 0x00E9, 0, true));
        Assert.Equal(new KeyInput(231, 0xE9, false, true, false, 0), Assert.Single(_delivered));
    }

    [Fact]
    public void AListenerThatStopsTakingKeysGetsThemPassedOn()
    {
        _queue = true;
        for (var i = 0; i < KeyboardHook.MaxPending; i++)
            Assert.True(_hook.OnKey(0x41, 0x1E, 0, i % 2 == 0));
        Assert.False(_hook.OnKey(0x42, 0x30, 0, true));
        foreach (var job in _queued) job();
        Assert.Equal(KeyboardHook.MaxPending, _delivered.Count);
        Assert.True(_hook.OnKey(0x42, 0x30, 0, true));
    }
}
