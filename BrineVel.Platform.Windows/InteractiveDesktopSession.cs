using System.Runtime.InteropServices;

namespace BrineVel.Platform.Windows;

/// <summary>
/// Capture works only while this process's session is connected and its desktop receives input,
/// and only for windows of that same session.
/// </summary>
public static class InteractiveDesktopSession
{
    private const int WtsConnectState = 8;
    private const int WtsActive = 0;
    private const uint DesktopReadObjects = 0x0001;

    [DllImport("kernel32.dll")] private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
    [DllImport("wtsapi32.dll")] private static extern bool WTSQuerySessionInformationW(nint server, uint sessionId, int infoClass, out nint buffer, out uint bytes);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(nint memory);
    [DllImport("user32.dll")] private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")] private static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);

    public static InteractiveDesktopSessionStatus GetStatusForWindow(nint hwnd)
    {
        ProcessIdToSessionId((uint)Environment.ProcessId, out var sessionId);
        var isActive = false;
        if (WTSQuerySessionInformationW(nint.Zero, sessionId, WtsConnectState, out var buffer, out _))
        {
            isActive = Marshal.ReadInt32(buffer) == WtsActive;
            WTSFreeMemory(buffer);
        }
        // The input desktop cannot be opened while the workstation is locked or a secure desktop
        // (such as a UAC prompt) is showing.
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        var hasInputDesktop = desktop != nint.Zero;
        if (hasInputDesktop) CloseDesktop(desktop);
        var windowInSession = IsWindow(hwnd) &&
            GetWindowThreadProcessId(hwnd, out var process) != 0 &&
            ProcessIdToSessionId(process, out var windowSession) &&
            windowSession == sessionId;
        var message = !isActive ? "当前会话未连接，无法采集游戏画面。"
            : !hasInputDesktop ? "桌面已锁定或处于安全桌面，暂时无法采集。"
            : !windowInSession ? "游戏窗口不在当前会话中。"
            : "可以采集。";
        return new InteractiveDesktopSessionStatus(
            (int)sessionId, isActive, hasInputDesktop, isActive && hasInputDesktop && windowInSession, message);
    }
}
