using System.Runtime.InteropServices;

namespace BrineVel.Platform.Windows;

/// <summary>
/// The Win32 interop interface of the GraphicsCaptureItem activation factory
/// (windows.graphics.capture.interop.h); only its first method is called.
/// </summary>
[ComImport]
[Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphicsCaptureItemInterop
{
    [PreserveSig]
    int CreateForWindow(nint window, in Guid iid, out nint result);
}
