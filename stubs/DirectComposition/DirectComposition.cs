// Stand-in for the Vortice.DirectComposition package, which is not served: the few
// DirectComposition calls of BrineVel.Filters.Windows's GpuFilterRenderer (create a device, a
// target for a window and a visual, set the visual's content and the target's root, commit), made
// over dcomp.dll through raw COM vtable slots in the way BrineVel.Platform.Windows's
// WgcBorderlessCapture calls WinRT. Compiled into BrineVel.Filters.Windows.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

public static class DComp
{
    [DllImport("dcomp.dll", ExactSpelling = true)]
    private static extern int DCompositionCreateDevice(nint dxgiDevice, in Guid iid, out nint device);

    public static T DCompositionCreateDevice<T>(Vortice.DXGI.IDXGIDevice dxgiDevice) where T : IDCompositionDevice
    {
        Marshal.ThrowExceptionForHR(DCompositionCreateDevice(dxgiDevice.NativePointer, typeof(T).GUID, out var device));
        return (T)new IDCompositionDevice(device);
    }
}

/// <summary>Holds one COM reference and releases it on Dispose.</summary>
public abstract class DCompositionObject(nint pointer) : IDisposable
{
    public nint NativePointer { get; private set; } = pointer;

    /// <summary>The method in the given vtable slot; 0-2 are IUnknown, so an interface's first method is 3.</summary>
    protected T Method<T>(int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(NativePointer), slot * IntPtr.Size));

    public void Dispose()
    {
        if (NativePointer == 0) return;
        Marshal.Release(NativePointer);
        NativePointer = 0;
        GC.SuppressFinalize(this);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    protected delegate int Call(nint self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    protected delegate int CallWithPointer(nint self, nint value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    protected delegate int CallReturningPointer(nint self, out nint value);
}

[Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3")]
public class IDCompositionDevice(nint pointer) : DCompositionObject(pointer)
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTarget(nint self, nint hwnd, int topmost, out nint target);

    public Result Commit() => new(Method<Call>(3)(NativePointer));

    public Result CreateTargetForHwnd(nint hwnd, bool topmost, out IDCompositionTarget target)
    {
        var result = Method<CreateTarget>(6)(NativePointer, hwnd, topmost ? 1 : 0, out var pointer);
        target = pointer == 0 ? null! : new IDCompositionTarget(pointer);
        return new(result);
    }

    public Result CreateVisual(out IDCompositionVisual visual)
    {
        var result = Method<CallReturningPointer>(7)(NativePointer, out var pointer);
        visual = pointer == 0 ? null! : new IDCompositionVisual(pointer);
        return new(result);
    }
}

[Guid("EACDD04C-117E-4E17-88F4-D1B12B0E3D89")]
public sealed class IDCompositionTarget(nint pointer) : DCompositionObject(pointer)
{
    public Result SetRoot(IDCompositionVisual visual) => new(Method<CallWithPointer>(3)(NativePointer, visual.NativePointer));
}

[Guid("4D93059D-097B-4651-9A60-F0F25116E2F3")]
public sealed class IDCompositionVisual(nint pointer) : DCompositionObject(pointer)
{
    /// <summary>Slot 15: after the SetOffsetX/Y, SetTransform, SetTransformParent, SetEffect,
    /// SetBitmapInterpolationMode, SetBorderMode and SetClip overloads.</summary>
    public Result SetContent(ComObject content) => new(Method<CallWithPointer>(15)(NativePointer, content.NativePointer));
}
