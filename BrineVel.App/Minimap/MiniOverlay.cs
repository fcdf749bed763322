using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using BrineVel.Core;

namespace BrineVel.App.Minimap;

/// <summary>
/// Click-through topmost window over the game's minimap that draws the projected markers.
/// </summary>
internal sealed class MiniOverlay : Window
{
    private sealed class MarkerSurface : FrameworkElement
    {
        internal Marker[] Markers = [];
        internal double Scale = 1;

        protected override void OnRender(DrawingContext dc)
        {
            var pen = new Pen(Brushes.MediumSpringGreen, 1.5);
            var fill = new SolidColorBrush(Color.FromArgb(210, 15, 35, 32));
            foreach (var marker in Markers)
            {
                var point = new Point(marker.X * Scale, marker.Y * Scale);
                // Approximate positions are drawn dashed, like the "~" label on the large map.
                dc.DrawEllipse(fill, marker.Approximate ? new Pen(Brushes.Gold, 1.5) { DashStyle = DashStyles.Dash } : pen, point, 6, 6);
                if (marker.Count < 2) continue;
                var text = new FormattedText(marker.Count.ToString(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Microsoft YaHei UI"), 10, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, new Point(point.X - text.Width / 2, point.Y - text.Height / 2));
            }
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h, int n);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint h, int n, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);
    private readonly MarkerSurface surface = new();

    internal MiniOverlay()
    {
        Title = "BrineVel 小地图点位"; AllowsTransparency = true; Background = Brushes.Transparent;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false;
        Focusable = false; IsHitTestVisible = false; Topmost = true; Content = surface;
        // Transparent, ToolWindow, Layered and NoActivate: input passes through to the game.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLongPtr(hwnd, -20, new(GetWindowLongPtr(hwnd, -20).ToInt64() | 0x20 | 0x80 | 0x80000 | 0x08000000));
        };
    }

    /// <summary>
    /// Markers are in 350x350 crop pixels; the window covers the crop of a width x height capture
    /// drawn at the window bounds (device pixels).
    /// </summary>
    internal void Present(WindowRect bounds, int width, int height, OpenCvSharp.Rect crop, Marker[] markers)
    {
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        double sx = (double)bounds.Width / width, sy = (double)bounds.Height / height;
        // HWND_TOPMOST without activating (SWP_NOACTIVATE).
        SetWindowPos(hwnd, new(-1), bounds.Left + (int)Math.Round(crop.X * sx), bounds.Top + (int)Math.Round(crop.Y * sy),
            (int)Math.Round(crop.Width * sx), (int)Math.Round(crop.Height * sy), 0x0010);
        var dpi = VisualTreeHelper.GetDpi(this);
        surface.Markers = markers;
        surface.Scale = crop.Width * sx / dpi.DpiScaleX / MinimapTracker.Edge;
        surface.InvalidateVisual();
        if (!IsVisible) Show();
    }

    internal void Clear() { surface.Markers = []; surface.InvalidateVisual(); Hide(); }
}
