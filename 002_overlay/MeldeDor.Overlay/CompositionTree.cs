using System.Runtime.InteropServices;

namespace MeldeDor.Overlay;

/// <summary>The DirectComposition tree over the overlay window: a device, a target on the
/// window and a root visual, with one child visual per page for its controller to draw into.
/// The world layer's visual goes under every page, a page's over every other.</summary>
internal sealed class CompositionTree : IDisposable
{
    private static readonly Guid DeviceId = typeof(IDCompositionDevice).GUID;

    [DllImport("dcomp", ExactSpelling = true)]
    private static extern int DCompositionCreateDevice2(nint renderingDevice, in Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IDCompositionDevice device);

    private readonly IDCompositionDevice _device;
    private readonly IDCompositionTarget _target;
    private readonly IDCompositionVisual _root;
    private readonly List<IDCompositionVisual> _children = new(); // bottom first

    public CompositionTree(nint hwnd)
    {
        // no rendering device: the tree only holds the visuals WebView2 draws into
        Marshal.ThrowExceptionForHR(DCompositionCreateDevice2(0, DeviceId, out _device));
        _device.CreateTargetForHwnd(hwnd, true, out _target);
        _device.CreateVisual(out _root);
        _target.SetRoot(_root);
        _device.Commit();
    }

    public IDCompositionVisual AddVisual(bool isLayer)
    {
        _device.CreateVisual(out var visual);
        // placed next to a sibling that exists, so the order never rests on what a null
        // reference means
        if (_children.Count == 0) { _root.AddVisual(visual, true, null!); _children.Add(visual); }
        else if (isLayer) { _root.AddVisual(visual, false, _children[0]); _children.Insert(0, visual); }
        else { _root.AddVisual(visual, true, _children[^1]); _children.Add(visual); }
        return visual;
    }

    public void RemoveVisual(IDCompositionVisual visual)
    {
        if (!_children.Remove(visual)) return;
        _root.RemoveVisual(visual);
        Marshal.ReleaseComObject(visual);
    }

    public void Commit() => _device.Commit();

    public void Dispose()
    {
        _root.RemoveAllVisuals();
        foreach (var v in _children) Marshal.ReleaseComObject(v);
        _children.Clear();
        _device.Commit();
        Marshal.ReleaseComObject(_root);
        Marshal.ReleaseComObject(_target);
        Marshal.ReleaseComObject(_device);
    }
}
