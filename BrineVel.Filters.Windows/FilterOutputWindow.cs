using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BrineVel.Filters.Windows;

/// <summary>
/// The Win32 window the filtered picture is presented in through DirectComposition (no
/// redirection bitmap). Preview is an ordinary captioned window; overlay is a borderless,
/// topmost, click-through popup laid over the game. It belongs to the thread that created it
/// (the runtime's dispatcher), whose message loop delivers WM_CLOSE as CloseRequested and the
/// registered hotkeys as Hotkey(id).
/// </summary>
internal sealed class FilterOutputWindow : IDisposable
{
    private const string ClassName = "BrineVelFilterOutput";
    private const uint WsOverlappedWindow = 0x00CF0000, WsPopup = 0x80000000;
    private const uint WsExTopmost = 0x8, WsExTransparent = 0x20, WsExToolWindow = 0x80,
        WsExLayered = 0x80000, WsExNoRedirectionBitmap = 0x200000, WsExNoActivate = 0x8000000;
    private const uint WmClose = 0x0010, WmHotkey = 0x0312;
    private const int CwUseDefault = unchecked((int)0x80000000);

    // The procedure must outlive every window of the class, so it is held here for the process.
    private static readonly WindowProcedure Procedure = Dispatch;
    private static readonly Dictionary<nint, FilterOutputWindow> Open = [];
    private static bool _registered;
    private bool? _visible;

    public event Action? CloseRequested;
    public event Action<int>? Hotkey;

    public nint Handle { get; private set; }

    public FilterOutputWindow(bool overlay)
    {
        var module = GetModuleHandleW(null);
        if (!_registered)
        {
            var windowClass = new WindowClass
            {
                Size = Marshal.SizeOf<WindowClass>(),
                Procedure = Marshal.GetFunctionPointerForDelegate(Procedure),
                Instance = module,
                ClassName = ClassName
            };
            if (RegisterClassExW(ref windowClass) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            _registered = true;
        }
        Handle = CreateWindowExW(
            WsExNoRedirectionBitmap | (overlay ? WsExTopmost | WsExToolWindow | WsExNoActivate | WsExLayered | WsExTransparent : 0),
            ClassName, "BrineVel 滤镜预览", overlay ? WsPopup : WsOverlappedWindow,
            CwUseDefault, CwUseDefault, 1280, 720, 0, 0, module, 0);
        if (Handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        // A layered window shows nothing until its alpha is set; 255 keeps the picture opaque.
        if (overlay) SetLayeredWindowAttributes(Handle, 0, 255, 2);
        Open[Handle] = this;
    }

    /// <summary>Moves the overlay onto the given screen rectangle and keeps it topmost.</summary>
    public void Position(Native.RECT bounds) =>
        // HWND_TOPMOST is -1; 0x10 | 0x200 is SWP_NOACTIVATE | SWP_NOOWNERZORDER.
        SetWindowPos(Handle, -1, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, 0x10 | 0x200);

    public (int Width, int Height) GetSize()
    {
        GetClientRect(Handle, out var client);
        return (client.Right - client.Left, client.Bottom - client.Top);
    }

    /// <summary>Shows without taking focus, or hides; called every tick, so only changes reach Windows.</summary>
    public void SetVisible(bool visible)
    {
        if (Handle == 0 || _visible == visible) return;
        // 4 is SW_SHOWNOACTIVATE, 0 is SW_HIDE.
        ShowWindow(Handle, visible ? 4 : 0);
        _visible = visible;
    }

    public void Dispose()
    {
        if (Handle == 0) return;
        Open.Remove(Handle);
        DestroyWindow(Handle);
        Handle = 0;
    }

    private static nint Dispatch(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (Open.TryGetValue(hwnd, out var window))
        {
            // Closing is left to the owner, which stops the filter and then disposes the window.
            if (message == WmClose) { window.CloseRequested?.Invoke(); return 0; }
            if (message == WmHotkey) { window.Hotkey?.Invoke((int)wParam); return 0; }
        }
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public int Size;
        public uint Style;
        public nint Procedure;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassExW(ref WindowClass windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out Native.RECT rect);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
}
