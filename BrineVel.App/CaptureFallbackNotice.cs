/*
 * Subscribes to a capture session's fallback event and, on the WPF dispatcher, runs the optional
 * invalidate callback, then shows a small topmost toast near the bottom-right of the work area
 * that does not take focus and closes itself after five seconds. A static timestamp shared by
 * every attached session limits toasts to one per 30 seconds, but invalidate still runs on every
 * event.
 */
using System; using BrineVel.Platform.Windows; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace BrineVel.App;
static class CaptureFallbackNotice { static DateTimeOffset lastNotice;
 internal static void Attach(WgcCaptureSession capture, Action? invalidate = null) {
   capture.FallingBackToWgc += () => Application.Current?.Dispatcher.BeginInvoke(() => {
     invalidate?.Invoke();
     if(DateTimeOffset.UtcNow - lastNotice < TimeSpan.FromSeconds(30)) return; lastNotice = DateTimeOffset.UtcNow;
     var notice=new Window{Title="采集模式已切换",Width=390,Height=90,ShowActivated=false,ShowInTaskbar=false,Topmost=true,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,Background=new SolidColorBrush(Color.FromRgb(24,31,35)),Left=SystemParameters.WorkArea.Right-410,Top=SystemParameters.WorkArea.Bottom-110,Content=new TextBlock{Text="已自动切回兼容采集，系统黄框可能恢复。",Foreground=Brushes.White,Margin=new Thickness(18),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center}};
     var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(5)};
     timer.Tick += (_,_) => {timer.Stop();notice.Close();};
     // Stops the timer if the window closes some other way, so the Tick handler does not call
     // Close on a window that is already closed.
     notice.Closed += (_,_) => timer.Stop();
     notice.Show();timer.Start();
   });
 }
}
