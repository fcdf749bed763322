using System.Diagnostics;
using System.Runtime.InteropServices;
using BrineVel.Filters;

namespace BrineVel.Platform.Windows;

public sealed record WindowTarget(nint Handle, string ProcessName);

public static class WindowTargetCatalog
{
    private delegate bool EnumProc(nint hwnd, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);

    /// <summary>
    /// The topmost visible, unowned window whose process is one of the Delta Force game
    /// executables (CaptureTarget.IsDeltaForceGame), or null when the game is not running.
    /// </summary>
    public static WindowTarget? FindDeltaForceGameWindow()
    {
        WindowTarget? found = null;
        EnumWindows((hwnd, _) =>
        {
            // GW_OWNER is 4: owned windows are the game's dialogs, not its main window.
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, 4) != nint.Zero) return true;
            GetWindowThreadProcessId(hwnd, out var processId);
            string processName;
            try
            {
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
            }
            catch (ArgumentException) { return true; }
            catch (InvalidOperationException) { return true; }
            if (!new CaptureTarget(hwnd, string.Empty, processName).IsDeltaForceGame) return true;
            found = new WindowTarget(hwnd, processName);
            return false;
        }, nint.Zero);
        return found;
    }
}
