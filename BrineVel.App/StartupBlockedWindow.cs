/*
 * Shows a small borderless, topmost notice that the environment is abnormal, then invokes the exit
 * callback about 1.5 seconds after the window loads or as soon as it is closed, whichever happens
 * first.
 */
using System.Windows;
using System.Windows.Threading;

namespace BrineVel.App;

internal sealed class StartupBlockedWindow : Window
{
    private readonly Action _exit;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    private bool _exitRequested;
    internal StartupBlockedWindow(Action exit)
    {
        _exit = exit;
        Title = "环境异常";
        Width = 320;
        Height = 140;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Topmost = true;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 246, 245));
        Content = new System.Windows.Controls.TextBlock
        {
            Text = "环境异常",
            FontSize = 24,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 56, 49)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Loaded += (_, _) => _timer.Start();
        _timer.Tick += (_, _) => RequestExit();
        Closed += (_, _) => RequestExit();
    }
    private void RequestExit()
    {
        _timer.Stop();
        // The timer tick and the Closed event can both arrive, for example when the window is
        // closed after the tick; the flag makes the callback run once.
        if (_exitRequested)
        {
            return;
        }

        _exitRequested = true;
        _exit();
    }
}
