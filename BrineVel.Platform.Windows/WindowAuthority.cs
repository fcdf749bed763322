namespace BrineVel.Platform.Windows;

internal static class WindowAuthority
{
    /// <summary>
    /// SetWindowDisplayAffinity value that leaves a window out of every capture (Windows 10 2004+).
    /// </summary>
    internal const uint WdaExcludeFromCapture = 0x11;
}
