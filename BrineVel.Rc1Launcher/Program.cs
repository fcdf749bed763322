/*
 * Starts the main application that sits next to this launcher and returns 0 once it starts; bad
 * arguments or launch errors show an error dialog and return 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BrineVel.Rc1Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Only two argument lists are accepted: none at all, or exactly the acceptance flag.
            if (args.Length > 1 || (args.Length == 1 && args[0] != Rc1LaunchPolicy.AcceptanceArgument))
            {
                throw new InvalidOperationException("RC1 启动参数无效。");
            }
            var startInfo = Rc1LaunchPolicy.CreateStartInfo(
                Path.Combine(AppContext.BaseDirectory, Rc1LaunchPolicy.MainExecutableName),
                args.Length == 1 && args[0] == Rc1LaunchPolicy.AcceptanceArgument);
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "BrineVel v1.0.5-RC1 启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
