using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrineVel.Filters.Windows;

/// <summary>
/// The user32/dwmapi calls of the filter runtime, and the list of windows a filter can target.
/// </summary>
internal static class Native
{
    public const uint MOD_NOREPEAT = 0x4000;
    public const uint VK_F6 = 0x75;
    public const uint VK_F7 = 0x76;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint parameter);

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, char[] text, int count);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    /// <summary>DWMWA_CLOAKED (14): hidden by the shell, e.g. on another virtual desktop.</summary>
    public static bool IsCloaked(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, 14, out int cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>
    /// The window's visible bounds in screen pixels (DWMWA_EXTENDED_FRAME_BOUNDS, 9, which leaves
    /// out the invisible resize border), or its window rectangle where DWM gives none.
    /// </summary>
    public static RECT TargetBounds(nint hwnd)
    {
        if (DwmGetWindowAttribute(hwnd, 9, out RECT bounds, Marshal.SizeOf<RECT>()) == 0) return bounds;
        GetWindowRect(hwnd, out bounds);
        return bounds;
    }

    /// <summary>
    /// Visible, unowned, titled top-level windows of other processes, in Z order, minimized ones
    /// included and marked.
    /// </summary>
    public static IReadOnlyList<CaptureTarget> GetTargets()
    {
        var targets = new List<CaptureTarget>();
        var own = Environment.ProcessId;
        var title = new char[256];
        EnumWindows((hwnd, _) =>
        {
            // GW_OWNER is 4: owned windows are dialogs and tool windows of another window.
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, 4) != 0 || IsCloaked(hwnd)) return true;
            var length = GetWindowTextW(hwnd, title, title.Length);
            GetWindowThreadProcessId(hwnd, out var processId);
            if (length <= 0 || processId == 0 || processId == own) return true;
            try
            {
                using var process = Process.GetProcessById((int)processId);
                targets.Add(new CaptureTarget(hwnd, new string(title, 0, length), process.ProcessName, (int)processId, IsIconic(hwnd)));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // The process exited during the scan.
            }
            return true;
        }, 0);
        return targets;
    }
}
