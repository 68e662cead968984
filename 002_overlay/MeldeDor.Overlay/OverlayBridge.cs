/*
 * Declares COM interop bindings for a composition device, target and visual, plus a public
 * world-layer interface. The device creates a target bound to a window handle and creates visuals.
 * The target takes a root visual, and visuals nest through AddVisual and take content through
 * SetContent. IWorldLayer takes a camera pose with field of view and aspect, and world and screen
 * items as JSON strings.
 */
using System.Runtime.InteropServices;

namespace MeldeDor.Overlay;

/// <summary>
/// Interfaces declared with InterfaceIsIUnknown are bound by vtable slot, so every member must keep
/// its position and count; deleting or reordering one, even an unused one, sends later calls to the
/// wrong native method.
/// </summary>
[ComImport, Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDCompositionDevice
{
    void Commit();
    void WaitForCommitCompletion();
    void GetFrameStatistics(nint statistics);
    void CreateTargetForHwnd(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool topmost, out IDCompositionTarget target);
    void CreateVisual(out IDCompositionVisual visual);
}

[ComImport, Guid("EACDD04C-117E-4E17-88F4-D1B12B0E3D89"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDCompositionTarget { void SetRoot(IDCompositionVisual visual); }

[ComImport, Guid("4D93059D-097B-4651-9A60-F0F25116E2F3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDCompositionVisual
{
    void SetOffsetXAnimation(nint animation);
    void SetOffsetX(float offsetX);
    void SetOffsetYAnimation(nint animation);
    void SetOffsetY(float offsetY);
    void SetTransformMatrix(nint matrix);
    void SetTransform(nint transform);
    void SetTransformParent(nint visual);
    void SetEffect(nint effect);
    void SetBitmapInterpolationMode(int mode);
    void SetBorderMode(int mode);
    void SetClipRect(nint rect);
    void SetClip(nint clip);
    void SetContent([MarshalAs(UnmanagedType.IUnknown)] object content);
    void AddVisual(IDCompositionVisual visual, [MarshalAs(UnmanagedType.Bool)] bool insertAbove, IDCompositionVisual reference);
    void RemoveVisual(IDCompositionVisual visual);
    void RemoveAllVisuals();
    void SetCompositeMode(int mode);
}

public interface IWorldLayer
{
    void SetCamera(float x, float y, float z, float pitch, float roll, float yaw, float fovDeg, float aspect);
    void SetWorld(string itemsJson);
    void SetScreen(string itemsJson);
}
