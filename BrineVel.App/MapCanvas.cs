/*
 * Draws a pannable, zoomable map image with region labels and point markers, and turns mouse input
 * into point selection. Setters store the image, points, icons and labels and then redraw.
 * OnRender maps image pixels to the screen through the shared scale and offset: screen = pixel *
 * scale + offset. Fit and RestoreDefaultView rebuild scale and offset from the control size, the
 * reserved left width and an optional per-image framing. Dragging changes the offset and the wheel
 * zooms around the cursor; a click without a drag goes through Hit and IsCluster and either zooms
 * into a cluster or raises PointSelected.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrineVel.App;

// 地图只负责画和命中，详情留在侧栏。
sealed class MapCanvas : FrameworkElement
{
    BitmapSource? image;
    IReadOnlyList<MapCatalogPoint> points = [];
    IReadOnlyDictionary<string, BitmapSource> icons = new Dictionary<string, BitmapSource>();
    IReadOnlyList<MapRegionLabel> labels = [];
    /// <summary>
    /// offset is the screen position of the image's top-left corner; dragOffset keeps it from
    /// mouse-down so a drag adds the total movement to that start value.
    /// </summary>
    Vector offset, dragOffset;
    Point? dragOrigin;
    /// <summary>
    /// Screen pixels per image pixel.
    /// </summary>
    double scale = 1;
    /// <summary>
    /// Becomes true once the pointer moves more than 4 pixels from the press, so a slightly jittery
    /// click still activates instead of panning.
    /// </summary>
    bool dragged;
    MapCatalogPoint? selected;
    (double X, double Y, double Zoom)? defaultViewport;
    string? iconOverride;
    /// <summary>
    /// Width covered at the left edge; fitting, centering and label culling use only the area to
    /// its right.
    /// </summary>
    internal double ReservedLeft { get; private set; }

    public MapCanvas()
    {
        // Keeps the panned image from painting outside the control.
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.Hand;
        // View changes must not reuse an offset from the old viewport; the first
        // fit and every size change restore the default view.
        SizeChanged += (_, _) => RestoreDefaultView();
    }
    internal event Action<MapCatalogPoint>? PointSelected;
    internal MapCatalogPoint? Selected => selected;
    internal bool HasImage => image is not null;
    internal int VisiblePointCount => image is null ? 0 : points.Count(p => p.IsPlaced);
    /// <summary>
    /// Clears the selection because it belonged to the previous image.
    /// </summary>
    internal void SetImage(BitmapSource value) { image = value; selected = null; RestoreDefaultView(); }
    /// <summary>
    /// A framing is kept only when the floor matches and the image hash is one of those listed;
    /// otherwise defaultViewport is null and RestoreDefaultView keeps the plain fit.
    /// </summary>
    internal void SetDefaultView(MapCatalogView? view) => defaultViewport = view?.Floor == "地表" ? view.ImageSha256 switch
    {
        // Surface framing per map image: center as fractions of the image size,
        // zoom relative to the ordinary Fit scale.
        "b9c6480594098292a0bed736af8b64ff0cf4becdd6cedafad9483345ea12000e" => (0.525989, 0.371692, 1.994835),
        "fed9509201bd6f0ec9e922ef5a4e372282fad050e423512d0d4d379e4d2a2379" => (0.511295, 0.526817, 1.597764),
        "37253c5fe6c03188c7166f277b31d4a1228bcda6018adc58f21174e6d6d7ab32" => (0.545436, 0.514526, 1.93729),
        "2dd4ec630b5a69da2c5b8ff5c2635e37d648cca1bf2f89b5966774720bd3be01" => (0.561823, 0.534168, 1.53743),
        "c79bba788ec1bc4386e135af46af7e98161de586b055bbd74a726beb7c646908" => (0.510307, 0.457746, 1.599673),
        _ => null,
    } : null;
    // Fit the image, then apply the default framing when the map has one.
    internal void RestoreDefaultView()
    {
        Fit();
        if (image is null || defaultViewport is not { } value) return;
        scale *= value.Zoom;
        // Example: a 1000 px wide area with no sidebar, X = 0.5, a 2000 px image and scale 0.5
        // give offset 500 - 500 = 0, so image pixel 1000 lands at screen 500, the center.
        offset = new((ActualWidth + ReservedLeft) / 2 - value.X * image.PixelWidth * scale,
            ActualHeight / 2 - value.Y * image.PixelHeight * scale);
        InvalidateVisual();
    }
    internal void SetIcons(IReadOnlyDictionary<string, BitmapSource> value) { icons = value; InvalidateVisual(); }
    internal void SetLabels(IReadOnlyList<MapRegionLabel> value) { labels = value; InvalidateVisual(); }
    // Shift by half the change of the reserved sidebar width so the view stays
    // centered in the area right of it.
    internal void SetReservedLeft(double value)
    {
        // Ignores changes under 0.1, so layout passes that report the same width don't nudge the
        // view.
        if (Math.Abs(value - ReservedLeft) < .1) return;
        // Widening the sidebar from 0 to 300 moves the image 150 to the right, so the point that
        // sat at the old center sits at the center of the new free area.
        offset.X += (value - ReservedLeft) / 2;
        ReservedLeft = value;
        InvalidateVisual();
    }
    internal void SetPoints(IReadOnlyList<MapCatalogPoint> value) { points = value; selected = null; InvalidateVisual(); }
    internal void Select(MapCatalogPoint? point, bool center)
    {
        selected = point;
        // Centering runs only for a placed point with an image loaded, and it keeps the current
        // scale.
        if (center && image is not null && point?.IsPlaced == true)
            offset = new((ActualWidth + ReservedLeft) / 2 - point.X!.Value * scale, ActualHeight / 2 - point.Y!.Value * scale);
        InvalidateVisual();
    }
    internal void Fit()
    {
        // Skips layout before the control has a size, but still redraws.
        if (image is not null && ActualWidth > 0 && ActualHeight > 0)
        {
            // Math.Max(1, ...) keeps the width positive when the sidebar covers the control.
            // Example: a 1200x800 control, a 200 sidebar and a 2000x1000 image give min(1000/2000,
            // 800/1000) = 0.5.
            scale = Math.Min(Math.Max(1, ActualWidth - ReservedLeft) / image.PixelWidth, ActualHeight / image.PixelHeight);
            // In that example the scaled image is 1000x500, giving offset (200, 150).
            offset = new(ReservedLeft + (ActualWidth - ReservedLeft - image.PixelWidth * scale) / 2, (ActualHeight - image.PixelHeight * scale) / 2);
        }
        InvalidateVisual();
    }
    internal void Zoom(double factor, Point anchor)
    {
        if (image is null) return;
        double fitted = Math.Min(Math.Max(1, ActualWidth - ReservedLeft) / image.PixelWidth, ActualHeight / image.PixelHeight);
        // Zoom stays between half and sixteen times the fit scale; the small floors keep the range
        // non-empty and above zero.
        double next = Math.Clamp(scale * factor, Math.Max(.001, fitted * .5), Math.Max(.002, fitted * 16));
        // Keeps the image point under the anchor fixed. Example: anchor 100, offset 0 and scale
        // going from 1 to 2 give offset -100, so image pixel 100 stays at screen 100.
        offset = (Vector)anchor - ((Vector)anchor - offset) * (next / scale);
        scale = next;
        InvalidateVisual();
    }
    internal Point ToScreen(MapCatalogPoint point) => new(point.X!.Value * scale + offset.X, point.Y!.Value * scale + offset.Y);
    /// <summary>
    /// Returns the placed point nearest the mouse within 20 screen pixels (squared distance 400),
    /// or null while no image is loaded.
    /// </summary>
    internal MapCatalogPoint? Hit(Point mouse) => image is null ? null : points
        .Where(p => p.IsPlaced)
        .Select(p => new { p, d = (ToScreen(p) - mouse).LengthSquared })
        .Where(v => v.d <= 400)
        .OrderBy(v => v.d)
        .Select(v => v.p)
        .FirstOrDefault();
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(17, 23, 30)), null, new(RenderSize));
        if (image is null) return;
        dc.DrawImage(image, new(offset.X, offset.Y, image.PixelWidth * scale, image.PixelHeight * scale));
        // Screen boxes of labels already drawn; a later label that overlaps one of them is
        // skipped, so list order decides which label wins.
        var occupied = new List<Rect>();
        foreach (var label in labels)
        {
            if (!double.IsFinite(label.X) || !double.IsFinite(label.Y)) continue;
            var text = new FormattedText(label.Name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                15, new SolidColorBrush(Color.FromRgb(241, 248, 245)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Centers the text horizontally and raises it 21 pixels above the anchor so it clears
            // the marker.
            var p = new Point(label.X * scale + offset.X - text.Width / 2, label.Y * scale + offset.Y - text.Height - 21);
            var box = new Rect(p.X - 4, p.Y - 3, text.Width + 8, text.Height + 6);
            // Drops labels whose top-left corner lies outside the free area right of the sidebar.
            if (p.X < ReservedLeft || p.X > ActualWidth || p.Y < 0 || p.Y > ActualHeight || occupied.Any(r => r.IntersectsWith(box))) continue;
            occupied.Add(box);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(220, 15, 22, 22)), null, box, 2, 2);
            dc.DrawText(text, p);
        }
        // When clustering, placed points are grouped by the 38-pixel screen cell they fall in, so
        // zooming splits or merges clusters; otherwise each point forms its own group.
        foreach (var cluster in (ShouldCluster ?
            points.Where(p => p.IsPlaced).GroupBy(p => ((int)Math.Floor(ToScreen(p).X / 38), (int)Math.Floor(ToScreen(p).Y / 38))) :
            points.Where(p => p.IsPlaced).Select(p => new[] { p }.AsEnumerable())).Select(g => g.ToArray()).ToArray())
        {
            // A cluster is drawn at the position of its first point.
            var p = cluster[0];
            var q = ToScreen(p);
            // Culls groups outside the control, with a 10-pixel margin.
            if (q.X < -10 || q.Y < -10 || q.X > ActualWidth + 10 || q.Y > ActualHeight + 10) continue;
            if (cluster.Length > 1)
            {
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(235, 24, 61, 49)), new Pen(new SolidColorBrush(Color.FromRgb(62, 197, 151)), 1), q, 15, 15);
                DrawText(dc, cluster.Length.ToString(), q, 11);
            }
            else DrawMarker(dc, p, q, false);
        }
        // The selected marker is drawn last so it sits on top, even when its point is inside a
        // drawn cluster.
        if (selected?.IsPlaced == true) DrawMarker(dc, selected, ToScreen(selected), true);
    }
    void DrawText(DrawingContext dc, string text, Point center, double size)
    {
        var f = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), size, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(f, new(center.X - f.Width / 2, center.Y - f.Height / 2));
    }
    void DrawMarker(DrawingContext dc, MapCatalogPoint p, Point q, bool active)
    {
        // Kind is checked first, then Group, and anything else falls back to the last color.
        var color = p.Kind == "red_spawn" ? Color.FromRgb(247, 105, 119) : p.Kind == "keycard_spawn" ? Color.FromRgb(172, 151, 255) :
            p.Group == "撤离点" ? Color.FromRgb(77, 218, 170) : p.Group == "出生点" ? Color.FromRgb(99, 188, 223) : Color.FromRgb(203, 151, 88);
        var rect = new Rect(q.X - 18, q.Y - 18, 36, 36);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(175, 43, 38, 29)), new Pen(active ? Brushes.White : new SolidColorBrush(color), active ? 2 : 1), rect, 2, 2);
        // Without a bitmap for the key, draws text instead: a fixed glyph for one group, otherwise
        // up to the first two characters of Category.
        if (icons.TryGetValue(iconOverride ?? p.Icon, out var bitmap)) dc.DrawImage(bitmap, new Rect(q.X - 15, q.Y - 15, 30, 30));
        else DrawText(dc, p.Group == "钓鱼点" ? "鱼" : p.Category[..Math.Min(2, p.Category.Length)], q, 11);
        // These two coordinate statuses get a small tilde at the upper right.
        if (p.CoordinateStatus is "screenshot_reference" or "source_map_reference") DrawText(dc, "~", new(q.X + 12, q.Y - 13), 12);
        if (active) dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(38, 230, 172)), 2), new Rect(q.X - 22, q.Y - 22, 44, 44), 3, 3);
    }
    /// <summary>
    /// Clustering turns on above 150 points or when any point has a non-empty Kind.
    /// </summary>
    bool ShouldCluster => points.Count > 150 || points.Any(p => p.Kind.Length > 0);
    internal void SetIconOverride(string key)
    {
        iconOverride = key;
        InvalidateVisual();
    }

    /// <summary>
    /// Uses the same 38-pixel cell test as OnRender's grouping and is true when at least two placed
    /// points share the cell of p.
    /// </summary>
    bool IsCluster(MapCatalogPoint p) => ShouldCluster && points.Count(v => v.IsPlaced && (int)Math.Floor(ToScreen(v).X / 38) == (int)Math.Floor(ToScreen(p).X / 38) && (int)Math.Floor(ToScreen(v).Y / 38) == (int)Math.Floor(ToScreen(p).Y / 38)) > 1;
    /// <summary>
    /// Each wheel notch zooms by 1.25 or 0.8 around the cursor.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) { Zoom(e.Delta > 0 ? 1.25 : .8, e.GetPosition(this)); e.Handled = true; }
    /// <summary>
    /// Mouse capture keeps moves and the release arriving even when the pointer leaves the control.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { Focus(); dragOrigin = e.GetPosition(this); dragOffset = offset; dragged = false; CaptureMouse(); e.Handled = true; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragOrigin is { } origin && e.LeftButton == MouseButtonState.Pressed)
        {
            var d = e.GetPosition(this) - origin;
            if (d.Length > 4) dragged = true;
            // The offset follows the total movement since the press, not the change between moves.
            if (dragged) { offset = dragOffset + d; InvalidateVisual(); }
            return;
        }
        var hit = Hit(e.GetPosition(this));
        // The tooltip is updated only when no drag is in progress.
        ToolTip = hit is null ? null : IsCluster(hit) ? "多个点位 · 点击放大" : hit.ListLabel;
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A release activates only when the press started here and did not turn into a drag.
        if (dragOrigin is not null && !dragged) ActivateAt(e.GetPosition(this));
        dragOrigin = null; ReleaseMouseCapture(); e.Handled = true;
    }
    internal void ActivateAt(Point location)
    {
        var hit = Hit(location);
        if (hit is null) return;
        // Clicking a cluster zooms in by 1.8 around the click instead of selecting a point.
        if (IsCluster(hit)) Zoom(1.8, location);
        else PointSelected?.Invoke(hit);
    }
    /// <summary>
    /// Losing capture ends any drag, so later moves don't pan.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) { dragOrigin = null; base.OnLostMouseCapture(e); }
}
