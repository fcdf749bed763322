/*
 * Hosts a borderless, transparent WPF window whose only content is a drawing element that holds
 * the current plan. Show stores the plan on that element. It hides the window when there is
 * nothing to draw. Otherwise it places the window topmost over the plan's target bounds and asks
 * for a repaint. OnRender then draws each label as a backdropped one-line name and an outlined,
 * tone-coloured price. The extended Win32 styles are added once the native handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// Topmost, click-through layer over the game window that draws an overlay plan: item names, the
/// outlined cell prices, the safe-box total and the visible minimum.
/// </summary>
internal sealed class RecognitionOverlayWindow : Window
{
    private sealed class LabelSurface : FrameworkElement
    {
        /// <summary>
        /// Alpha 170 of 255 makes the name backdrop about two-thirds opaque, so the game shows
        /// through faintly.
        /// </summary>
        private static readonly Brush Backdrop = Freeze(new SolidColorBrush(Color.FromArgb(170, 12, 16, 18)));
        private static readonly Typeface LabelTypeface = new("Segoe UI");
        private static readonly Typeface PriceTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        /// <summary>
        /// The pen is twice OutlineThickness wide because a stroke straddles the glyph edge; the
        /// fill covers the inner half, leaving OutlineThickness visible, and round joins avoid
        /// spikes at sharp corners.
        /// </summary>
        private static readonly Pen Outline = Freeze(new Pen(Brushes.Black, OutlinedPriceText.OutlineThickness * 2) { LineJoin = PenLineJoin.Round });
        /// <summary>
        /// Show sets this before invalidating; OnRender draws whatever plan is current.
        /// </summary>
        internal OverlayLayoutPlan? Plan;

        protected override void OnRender(DrawingContext dc)
        {
            if (Plan is not { } plan) return;
            foreach (var label in plan.Labels)
            {
                // An empty name skips both backdrop and text, so a label may carry only a price.
                if (label.Text.Length > 0)
                {
                    // Names wider than the cell are cut to the width the layout fitted.
                    var text = Text(label.Text, LabelTypeface, label.FontSize, Brushes.White, plan.PixelsPerDip);
                    // Math.Max keeps the width at least one unit even when the layout fitted none.
                    text.MaxTextWidth = Math.Max(1, label.MaximumTextWidth);
                    text.MaxLineCount = 1;
                    text.Trimming = TextTrimming.CharacterEllipsis;
                    // The backdrop reaches one unit past the text on each side: Left 100 with
                    // TextWidth 40 fills 99 to 141.
                    dc.DrawRectangle(Backdrop, null, new Rect(label.Left - 1, label.Top, label.TextWidth + 2, label.TextHeight));
                    dc.DrawText(text, new Point(label.Left, label.Top));
                }
                if (label.Price is { } price)
                {
                    // The outline is stroked first and the fill drawn over it, inside the measured
                    // size that already holds the outline on every side.
                    var geometry = Text(price.Text, PriceTypeface, price.FontSize, Brushes.White, plan.PixelsPerDip).BuildGeometry(
                        new Point(price.Left + OutlinedPriceText.OutlineThickness, price.Top + OutlinedPriceText.OutlineThickness));
                    dc.DrawGeometry(null, Outline, geometry);
                    dc.DrawGeometry(ToneBrush(price.Tone), null, geometry);
                }
            }
        }

        private static FormattedText Text(string text, Typeface typeface, double size, Brush brush, double pixelsPerDip) =>
            new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, pixelsPerDip);

        /// <summary>
        /// Any tone other than the three named ones is drawn in gold.
        /// </summary>
        private static Brush ToneBrush(OverlayPriceTone tone) => tone switch
        {
            OverlayPriceTone.Low => Brushes.White,
            OverlayPriceTone.Medium => Brushes.LightSkyBlue,
            OverlayPriceTone.High => Brushes.Orchid,
            _ => Brushes.Gold
        };

        /// <summary>
        /// Frozen brushes and pens are shared by every render without change tracking.
        /// </summary>
        private static T Freeze<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }
    }

    /// <summary>
    /// GWL_EXSTYLE selects the extended-style slot, and the flags make the window ignore mouse
    /// hits, stay out of the taskbar and Alt+Tab, be layered and never activate.
    /// </summary>
    private const int GwlExStyle = -20, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x8000000;
    private const uint SwpNoActivate = 0x10, SwpShowWindow = 0x40;
    /// <summary>
    /// HWND_TOPMOST places the window above all non-topmost windows.
    /// </summary>
    private static readonly nint HwndTopmost = -1;
    private readonly LabelSurface surface = new();

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint h, int n);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint h, int n, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);

    internal RecognitionOverlayWindow()
    {
        Title = "BrineVel 识别标签"; AllowsTransparency = true; Background = Brushes.Transparent;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false;
        Focusable = false; IsHitTestVisible = false; Topmost = true; Content = surface;
        // Mouse input always passes through to the game, and the layer never takes focus.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The flags are ORed into the existing style, so styles WPF already set are kept.
            SetWindowLongPtr(hwnd, GwlExStyle, new(GetWindowLongPtr(hwnd, GwlExStyle).ToInt64()
                | WsExTransparent | WsExToolWindow | WsExLayered | WsExNoActivate));
        };
    }

    /// <summary>Draws the plan over the target's bounds in physical pixels; null hides the layer.</summary>
    internal void Show(OverlayLayoutPlan? plan)
    {
        surface.Plan = plan;
        // A plan with no labels hides the window just as null does.
        if (plan is not { Labels.Count: > 0 } shown)
        {
            Hide();
            return;
        }
        // EnsureHandle creates the native window before the first display, so SetWindowPos has a
        // handle to move.
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        var bounds = shown.TargetBounds;
        // Bounds go straight to Win32 in physical pixels, bypassing WPF's DPI-scaled size and
        // position; SwpNoActivate keeps focus in the game.
        SetWindowPos(hwnd, HwndTopmost, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SwpNoActivate | SwpShowWindow);
        // The parameterless call is Window.Show, not this overload.
        if (!IsVisible) Show();
        // A repaint is requested even when already visible, so the new plan replaces the old
        // drawing.
        surface.InvalidateVisual();
    }
}
