/*
 * Draws map marks as circles with icons and labels on a transparent, topmost, non-activating
 * window over a target window. Present sizes the window to the target and scales mark coordinates
 * from source size to DIPs. It also clips the window region to the union of the marks' hit boxes,
 * so input outside the marks never arrives. With InteractionEnabled off the window is also
 * click-through; with it on, Hook turns a left press and release on the same mark into
 * PointClicked. A global hotkey raises ToggleRequested.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrineVel.Core;

namespace BrineVel.App;
/// <summary>
/// A Count above one marks a cluster. Points holds the catalog points behind the mark, and their
/// Ids are compared when a click completes.
/// </summary>
internal sealed record MapOverlayMark(string Name, string Icon, double X, double Y, int Count, bool Approximate)
{ internal IReadOnlyList<MapCatalogPoint> Points { get; init; } = Array.Empty<MapCatalogPoint>(); }

internal sealed class InGameMapOverlay : Window
{
    private sealed class MarkerSurface : FrameworkElement
    {
        internal IReadOnlyList<MapOverlayMark> Marks = Array.Empty<MapOverlayMark>(); internal IReadOnlyDictionary<string, BitmapSource> Icons = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Present sets ScaleX and ScaleY to convert mark coordinates into DIPs.
        /// </summary>
        internal double ScaleX = 1, ScaleY = 1, MarkerSize = 28; internal bool ShowNames = true;
        /// <summary>
        /// Clusters show their count and approximate single marks get a "~ " prefix. Anything over
        /// 14 characters is cut to 13 plus an ellipsis, so a 20-character name draws as 14.
        /// </summary>
        internal static string Label(MapOverlayMark mark) { var value = mark.Count > 1 ? mark.Count.ToString() : mark.Approximate ? "~ " + mark.Name : mark.Name; return value.Length > 14 ? value[..13] + "…" : value; }
        protected override void OnRender(DrawingContext dc)
        {
            var typeface = new Typeface("Microsoft YaHei UI"); var pen = new Pen(Brushes.MediumSpringGreen, 1.5);
            foreach (var mark in Marks)
            {
                var point = new System.Windows.Point(mark.X * ScaleX, mark.Y * ScaleY);
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(210, 15, 35, 32)), pen, point, MarkerSize / 2, MarkerSize / 2);
                var inset = MarkerSize - 4;
                // Icons are drawn only for single marks whose key is present, 4 DIPs smaller than
                // the circle; other marks show a bare circle.
                if (mark.Count == 1 && Icons.TryGetValue(mark.Icon, out var icon)) dc.DrawImage(icon, new(point.X - inset / 2, point.Y - inset / 2, inset, inset));
                // Clusters always get their count label, even when names are hidden, centred 2
                // DIPs below the circle.
                if (ShowNames || mark.Count != 1)
                {
                    var text = new FormattedText(Label(mark), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    var label = new System.Windows.Point(point.X - text.Width / 2, point.Y + MarkerSize / 2 + 2);
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(215, 12, 25, 25)), null, new(label.X - 3, label.Y - 1, text.Width + 6, text.Height + 2), 2, 2);
                    dc.DrawText(text, label);
                }
            }
        }
    }

    /// <summary>
    /// MaCanNoActivate is the MA_NOACTIVATE reply and HtTransparent the HTTRANSPARENT hit-test
    /// result.
    /// </summary>
    const int GwlExStyle = -20, WsExTransparent = 0x00000020, WsExToolWindow = 0x00000080, WsExLayered = 0x00080000, WsExNoActivate = 0x08000000, WmMouseActivate = 0x0021, WmNcHitTest = 0x0084, WmHotKey = 0x0312, WmLeftButtonDown = 0x0201, WmLeftButtonUp = 0x0202, HotkeyId = 0x4D50, HtTransparent = -1, MaCanNoActivate = 3;
    private HwndSource? source; private bool hotkeyRegistered;
    private bool interactionEnabled;
    /// <summary>
    /// Holds the mark under the last left press, with its DIP position in pressedAt. It is cleared
    /// on release, on interaction changes and by Clear.
    /// </summary>
    private MapOverlayMark? pressed;
    private System.Windows.Point pressedAt;
    internal Func<bool>? CanInteract;

    internal bool InteractionEnabled
    {
        get => interactionEnabled;
        set
        {
            if (interactionEnabled == value) return;
            // Clearing pressed means a press made before toggling can never complete a click.
            interactionEnabled = value; pressed = null; IsHitTestVisible = value;
            if (Handle != nint.Zero) ApplyInteractionStyle(Handle);
        }
    }

    private void ApplyInteractionStyle(nint hwnd)
    {
        // Tool-window, layered and no-activate are always set. Only the transparent bit follows
        // interactionEnabled, letting mouse input fall through when interaction is off.
        var value = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64() | WsExToolWindow | WsExLayered | WsExNoActivate;
        SetWindowLongPtr(hwnd, GwlExStyle, new(interactionEnabled ? value & ~WsExTransparent : value | WsExTransparent));
    }

    internal event Action? ToggleRequested;
    internal event Action<MapOverlayMark>? PointClicked;
    internal nint Handle => new WindowInteropHelper(this).Handle;

    internal void ConfigureAppearance(bool showNames, double size, double opacity)
    {
        var changed = surface.ShowNames != showNames || surface.MarkerSize != size;
        // changed compares the requested size before clamping to 20–40. A change clears the
        // overlay, because Present's hit region depends on marker size and label visibility.
        surface.ShowNames = showNames; surface.MarkerSize = Math.Clamp(size, 20, 40); Opacity = Math.Clamp(opacity, 0.4, 1);
        if (changed) Clear();
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint h, int n);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint h, int n, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool RegisterHotKey(nint h, int id, uint modifiers, uint key);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(nint h, int id);

    [DllImport("gdi32.dll", EntryPoint = "CreateRectRgn")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll", EntryPoint = "CombineRgn")]
    private static extern int CombineRgn(nint dest, nint a, nint b, int mode);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    private readonly MarkerSurface surface = new();

    internal InGameMapOverlay()
    {
        Title = "BrineVel 地图点位"; AllowsTransparency = true; Background = Brushes.Transparent;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false;
        Focusable = false; IsHitTestVisible = false; Topmost = true; Content = surface;
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            ApplyInteractionStyle(hwnd);
            source = HwndSource.FromHwnd(hwnd); source?.AddHook(Hook);
        };
        Closed += (_, _) => { if (hotkeyRegistered) UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId); source?.RemoveHook(Hook); };
    }

    /// <summary>
    /// Registers Ctrl+Alt+M without auto-repeat (modifiers 0x4003, key 0x4D) on this window. A
    /// failed registration is retried on the next call, and the result reports whether the hotkey
    /// is live.
    /// </summary>
    internal bool Prepare() { var hwnd = new WindowInteropHelper(this).EnsureHandle(); if (!hotkeyRegistered) hotkeyRegistered = RegisterHotKey(hwnd, HotkeyId, 0x4003, 0x4D); return hotkeyRegistered; }
    
    internal void ReleaseHotkey()
    {
        if (hotkeyRegistered) UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId);
        hotkeyRegistered = false;
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Answering MA_NOACTIVATE keeps clicks on marks from taking focus from the target window.
        if (msg == WmMouseActivate) { handled = true; return new(MaCanNoActivate); }
        if (msg == WmHotKey && wParam.ToInt32() == HotkeyId) { handled = true; ToggleRequested?.Invoke(); }
        // While not interactive, every hit test reports transparent, so clicks pass through even
        // inside the window region.
        if (!interactionEnabled && msg == WmNcHitTest) { handled = true; return new(HtTransparent); }
        if (msg is WmLeftButtonDown or WmLeftButtonUp)
        {
            // CanInteract is rechecked on each button message, and a false answer switches
            // interaction off before the click is handled.
            if (interactionEnabled && CanInteract?.Invoke() == false)
                InteractionEnabled = false;
            if (!interactionEnabled) { pressed = null; return nint.Zero; }
            var dpi = VisualTreeHelper.GetDpi(this);
            // lParam packs client pixel coordinates as signed 16-bit halves. Dividing by the DPI
            // scale gives DIPs to match HitBounds; at 125%, x = 250 becomes 200.
            var value = lParam.ToInt64(); var point = new System.Windows.Point((short)(value & 0xffff) / dpi.DpiScaleX, (short)((value >> 16) & 0xffff) / dpi.DpiScaleY);
            var mark = HitTestMark(point);
            // Only presses and releases on a mark are marked handled; the rest get default
            // processing.
            handled = mark != null;
            if (msg == WmLeftButtonDown) { pressed = mark; pressedAt = point; }
            else
            {
                // A click fires only if press and release land on marks with the same point Ids in
                // the same order, no more than 4 DIPs apart.
                if (mark != null && pressed != null && (point - pressedAt).Length <= 4 && mark.Points.Select(p => p.Id).SequenceEqual(pressed.Points.Select(p => p.Id))) PointClicked?.Invoke(mark);
                pressed = null;
            }
        }
        return nint.Zero;
    }

    /// <summary>
    /// Marks are searched last to first, matching draw order, so the mark painted on top wins where
    /// boxes overlap.
    /// </summary>
    internal MapOverlayMark? HitTestMark(System.Windows.Point point) => surface.Marks.Reverse().FirstOrDefault(m => HitBounds(m).Contains(point));
    private Rect HitBounds(MapOverlayMark mark)
    {
        var text = new FormattedText(MarkerSurface.Label(mark), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), 12, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var showLabel = surface.ShowNames || mark.Count > 1;
        // The box covers the circle plus 2 DIPs on each side, widened to the label when one is
        // shown. With MarkerSize 28 and a 50×16 label, width is max(32, 56) = 56 and height is 32
        // + 16 = 48.
        var width = Math.Max(surface.MarkerSize + 4, showLabel ? text.Width + 6 : 0);
        return new(mark.X * surface.ScaleX - width / 2, mark.Y * surface.ScaleY - surface.MarkerSize / 2 - 2, width, surface.MarkerSize + 4 + (showLabel ? text.Height : 0));
    }

    internal void Present(WindowRect bounds, int width, int height, IReadOnlyList<MapOverlayMark> marks, IReadOnlyDictionary<string, BitmapSource> icons)
    {
        var hwnd = new WindowInteropHelper(this).EnsureHandle(); SetWindowPos(hwnd, new(-1), bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0x0010);
        // The scale maps source coordinates to DIPs. A 2560-pixel target for a 1280-wide source at
        // 125% gives 2560 / 1280 / 1.25 = 1.6.
        var dpi = VisualTreeHelper.GetDpi(this); surface.Marks = marks; surface.Icons = icons; surface.ScaleX = (double)bounds.Width / width / dpi.DpiScaleX; surface.ScaleY = (double)bounds.Height / height / dpi.DpiScaleY;
        // Starts from an empty region and ORs in each mark's hit box, converted to pixels and
        // floored or ceiled outward. With no marks, the region stays empty.
        var region = CreateRectRgn(0, 0, 0, 0);
        try
        {
            foreach (var mark in marks)
            {
                var hit = HitBounds(mark); var circle = CreateRectRgn((int)Math.Floor(hit.Left * dpi.DpiScaleX), (int)Math.Floor(hit.Top * dpi.DpiScaleY), (int)Math.Ceiling(hit.Right * dpi.DpiScaleX), (int)Math.Ceiling(hit.Bottom * dpi.DpiScaleY));
                try { CombineRgn(region, region, circle, 2); } finally { DeleteObject(circle); }
            }
            if (SetWindowRgn(hwnd, region, true) == 0) throw new InvalidOperationException("无法设置地图点位交互区域。");
            // On success the system owns the region, so the handle is zeroed to keep finally from
            // deleting it; on failure finally frees it.
            region = nint.Zero;
        }
        finally { if (region != nint.Zero) DeleteObject(region); }
        surface.InvalidateVisual(); if (!IsVisible) Show();
    }

    /// <summary>
    /// Hides the overlay and forgets the marks, leaving the window region until the next Present
    /// replaces it.
    /// </summary>
    internal void Clear() { pressed = null; surface.Marks = Array.Empty<MapOverlayMark>(); surface.InvalidateVisual(); Hide(); }
}
