/*
 * Passes the window handle, id, modifiers and key straight to user32 for registering and
 * unregistering global hotkeys, returning the success flag. On success the out error is zero.
 */
using System.Runtime.InteropServices;

namespace BrineVel.App;

/// <summary>user32's RegisterHotKey and UnregisterHotKey; a failure reports the Windows error code.</summary>
internal sealed class WindowsHotkeyRegistrationApi : IHotkeyRegistrationApi
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);

    public bool Register(IntPtr window, int id, uint modifiers, uint key, out int error)
    {
        var registered = RegisterHotKey(window, id, modifiers, key);
        // SetLastError on the import lets GetLastPInvokeError return the code this call set; it is
        // read immediately so no later call replaces it.
        error = registered ? 0 : Marshal.GetLastPInvokeError();
        return registered;
    }

    public bool Unregister(IntPtr window, int id, out int error)
    {
        var released = UnregisterHotKey(window, id);
        error = released ? 0 : Marshal.GetLastPInvokeError();
        return released;
    }
}
