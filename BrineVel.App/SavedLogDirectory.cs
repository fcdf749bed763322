/*
 * Creates the folder if needed, then opens its full path in explorer.exe from the Windows folder,
 * passed as a single argument, and disposes the process handle without waiting.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrineVel.App;

internal static class SavedLogDirectory
{
    public static void Open(string directory)
    {
        var resolvedDirectory = Path.GetFullPath(directory);
        Directory.CreateDirectory(resolvedDirectory);
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            UseShellExecute = true,
        };
        startInfo.ArgumentList.Add(resolvedDirectory);
        using var process = Process.Start(startInfo);
    }
}
