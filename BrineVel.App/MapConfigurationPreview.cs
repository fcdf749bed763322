/*
 * Draws a mock map preview from the current settings entirely in OnRender: a grid, the map name,
 * two sample markers and an optional filter sidebar. Configure stores every setting at once and
 * calls InvalidateVisual, so the next render reflects them. Nothing is drawn while the element has
 * zero width or height.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrineVel.App;

internal sealed class MapConfigurationPreview : FrameworkElement
{
    /// <summary>
    /// Each brush is frozen, so the shared static brushes cannot be modified and can be used from
    /// any thread.
    /// </summary>
    private static Brush Color(string value) { var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!; brush.Freeze(); return brush; }
    private static readonly Brush Field = Color("#102026"), Panel = Color("#17252A"), Line = Color("#30453F"), Green = Color("#36D7A4"), Selected = Color("#173B30"), Foreground = Color("#E7F0ED"), Muted = Color("#9BB2A8");
    private string map = "";
    private IReadOnlyDictionary<string, BitmapSource> pictures = new Dictionary<string, BitmapSource>();
    private IReadOnlyCollection<string> selected = Array.Empty<string>();
    private bool sidebar = true, names = true, clusters = true, left;
    private double size = 28, opacity = .9;
    internal void Configure(string mapName, IReadOnlyDictionary<string, BitmapSource> icons, IReadOnlyCollection<string> categories, bool filter, bool showNames, bool cluster, double markerSize, double alpha, bool onLeft)
    { map = mapName; pictures = icons; selected = categories; sidebar = filter; names = showNames; clusters = cluster; size = markerSize; opacity = alpha; left = onLeft; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth; var height = ActualHeight;
        // The rounded clip pushed here is popped at the end of OnRender. Every later Push is
        // paired with a Pop so the drawing stack stays balanced.
        if (width <= 0 || height <= 0) return; dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height), 6, 6));
        dc.DrawRectangle(Field, null, new Rect(0, 0, width, height));
        var pen = new Pen(Line, 1);
        for (var x = 0.0; x < width; x += 32) dc.DrawLine(pen, new Point(x, 0), new Point(x, height));
        for (var y = 0.0; y < height; y += 32) dc.DrawLine(pen, new Point(0, y), new Point(width, y));
        Text(dc, map, 11, Muted, 11, 10);
        Marker(dc, "电脑", clusters ? "电脑 ×3" : "电脑", width * 0.29, height * 0.45);
        Marker(dc, "保险箱", "保险箱", width * 0.53, height * 0.68);
        if (sidebar)
        {
            // The 79-wide panel sits 9 units from the left edge, or from the right edge at width -
            // 88.
            dc.PushOpacity(opacity); var panelLeft = left ? 9.0 : width - 88;
            dc.DrawRoundedRectangle(Panel, pen, new Rect(panelLeft, 37, 79, height - 37 - 10), 5, 5);
            Text(dc, "物资点", 10, Foreground, panelLeft + 7, 46);
            var order = new[] { "保险箱", "电脑", "服务器", "刷卡点" };
            for (var i = 0; i < order.Length; i++)
            {
                // The four tiles form two columns and two rows: i % 2 picks a column 35.5 apart
                // and i / 2 a row 29 apart. So i = 3 lands at panelLeft + 42.5, y = 97. A missing
                // icon leaves an empty tile.
                var box = new Rect(panelLeft + 7 + i % 2 * 35.5, 68 + i / 2 * 29, 29.5, 23);
                dc.DrawRoundedRectangle(Selected, null, box, 2, 2);
                if (pictures.TryGetValue(order[i], out var bitmap)) DrawIcon(dc, bitmap, new Rect(box.X + 3, box.Y, 23, 23));
            }
            dc.Pop();
        }
        dc.Pop();
    }
    private void Marker(DrawingContext dc, string category, string label, double x, double y)
    {
        // An unselected category draws nothing. The opacity push comes after that return, so the
        // Pop at the end always has a matching push.
        if (!selected.Contains(category)) return; dc.PushOpacity(opacity);
        var text = Formatted(label, 10, Foreground);
        var markerWidth = Math.Max(size, text.Width + 10);
        // The square is centred over its label. Size 28 with a 40-wide label gives markerWidth 50
        // and markerX = x + 11.
        var markerX = x + (markerWidth - size) / 2;
        dc.DrawRoundedRectangle(Selected, new Pen(Green, 1), new Rect(markerX, y, size, size), 5, 5);
        if (pictures.TryGetValue(category, out var bitmap)) DrawIcon(dc, bitmap, new Rect(markerX + size * 0.05, y + size * 0.05, size * 0.9, size * 0.9));
        if (names) { dc.DrawRoundedRectangle(Panel, null, new Rect(x, y + size + 4, text.Width + 10, text.Height), 2, 2); dc.DrawText(text, new Point(x + 5, y + size + 4)); }
        dc.Pop();
    }
    private static void DrawIcon(DrawingContext dc, BitmapSource bitmap, Rect box)
    {
        // The icon is scaled uniformly by its pixel size and centred in the box, so it keeps its
        // aspect ratio.
        var scale = Math.Min(box.Width / bitmap.PixelWidth, box.Height / bitmap.PixelHeight);
        var width = bitmap.PixelWidth * scale; var height = bitmap.PixelHeight * scale;
        dc.DrawImage(bitmap, new Rect(box.X + (box.Width - width) / 2, box.Y + (box.Height - height) / 2, width, height));
    }
    private FormattedText Formatted(string text, double size, Brush brush) => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    private void Text(DrawingContext dc, string text, double size, Brush brush, double x, double y) => dc.DrawText(Formatted(text, size, brush), new Point(x, y));
}
