/*
 * Shows a borderless, topmost, non-activating detail panel for map catalog points, placed near the
 * target window's top-left corner. Open either shows one point directly or lists several as
 * buttons, and each button calls ShowPoint. ShowPoint builds the text and starts LoadPhoto for the
 * scene image. Open, ShowPoint and Dismiss each bump the shared generation counter, and a photo
 * load changes the UI only while its ticket still matches, so a late image never lands on a newer
 * view.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using BrineVel.Core;

namespace BrineVel.App;

internal sealed class InGameMapDetailWindow : Window
{
    const int GwlExStyle = -20, NoActivate = 0x08000000, ToolWindow = 0x00000080;
    readonly StackPanel body = new();
    /// <summary>
    /// photoGate lets only one catalog image load run at a time. generation is bumped on the UI
    /// thread and read with Interlocked.Read from the pool thread. bounds is treated as device
    /// pixels, since Position divides it by the DPI scale.
    /// </summary>
    readonly SemaphoreSlim photoGate = new(1, 1); private long generation; private WindowRect bounds;
    internal nint Handle => new WindowInteropHelper(this).Handle;
    internal Task PendingPhoto { get; private set; } = Task.CompletedTask;

    internal InGameMapDetailWindow()
    {
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new("/BrineVel.App;component/InGameMapTheme.xaml", UriKind.Relative) });
        Title = "BrineVel 点位详情"; Width = 340; SizeToContent = SizeToContent.Height; MaxHeight = 650; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        ShowActivated = false; ShowInTaskbar = false; Topmost = true; Background = new SolidColorBrush(Color.FromRgb(24, 40, 44)); Foreground = Brushes.White;
        var panel = new DockPanel { Margin = new(14) };
        var close = new Button { Content = "关闭 ×", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(0, 0, 0, 10) };
        close.Click += (_, _) => Dismiss(); DockPanel.SetDock(close, Dock.Top); panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = panel;
        // The tool-window and no-activate extended styles are added once the handle exists, so
        // clicking the panel does not take focus from the target.
        SourceInitialized += (_, _) => SetWindowLongPtr(Handle, GwlExStyle, new(GetWindowLongPtr(Handle, GwlExStyle).ToInt64() | ToolWindow | NoActivate));
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint h, int n);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint h, int n, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);

    internal void Open(string directory, IReadOnlyList<MapCatalogPoint> points, WindowRect targetBounds)
    {
        // Bumping generation first orphans any photo load still running for the previous view.
        bounds = targetBounds; generation++; body.Children.Clear();
        if (points.Count == 0) { Dismiss(); return; }
        if (points.Count == 1) ShowPoint(directory, points[0]);
        else
        {
            body.Children.Add(Text($"此处有 {points.Count} 个候选点，选择查看详情", 16));
            foreach (var point in points)
            {
                var option = new Button { Content = point.ListLabel, Margin = new(0, 6, 0, 0), Padding = new(8), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
                option.Click += (_, _) => ShowPoint(directory, point); body.Children.Add(option);
            }
        }
        Position(); if (!IsVisible) Show();
    }

    private void ShowPoint(string directory, MapCatalogPoint point)
    {
        // LoadPhoto checks this ticket twice: before the disk load on the pool thread and again
        // after resuming on the UI thread.
        var ticket = ++generation; body.Children.Clear();
        body.Children.Add(Text(point.Name, 18));
        var image = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, Margin = new(0, 10, 0, 6), MaxHeight = 280 };
        body.Children.Add(image); var caption = Text(point.DetailImage == null ? "暂无对应现场图" : "正在加载现场图…", 12); body.Children.Add(caption);
        body.Children.Add(Text($"类别：{point.Category}\n{(point.CoordinateStatus is "screenshot_reference" or "source_map_reference" ? "参考位置 · " : "")}候选资料，不代表本局已刷新", 13));
        // Only these keys are shown, in the order they appear in Fields, and blank values are
        // skipped.
        foreach (var pair in point.Fields.Where(p => p.Key is "description" or "content" or "tips" or "出现地点" or "出现条件" or "拾取条件" or "撤离条件" or "大区域" or "自定义区域" or "备注"))
            if (!string.IsNullOrWhiteSpace(pair.Value)) body.Children.Add(Text(Plain(pair.Value), 14));
        if (point.DetailImage != null) PendingPhoto = LoadPhoto(directory, point, ticket, image, caption);
        Position();
    }

    private async Task LoadPhoto(string directory, MapCatalogPoint point, long ticket, System.Windows.Controls.Image image, TextBlock caption)
    {
        try
        {
            var source = await Task.Run(async () =>
            {
                await photoGate.WaitAsync();
                // A stale ticket returns null without calling the loader, so queued loads for
                // superseded views do no disk work.
                try { return ticket == Interlocked.Read(ref generation) ? MapCatalog.LoadDetailImage(directory, point) : null; }
                finally { photoGate.Release(); }
            });
            if (ticket != generation) return; image.Source = source; caption.Text = point.SceneKind == "area_reference" ? "区域参考图，非此点位的精确现场" : "来源现场图";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or COMException)
        { if (ticket == generation) caption.Text = "现场图片无法加载，请检查地图资料包。"; }
    }

    private static TextBlock Text(string text, int size) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) };
    /// <summary>
    /// Turns br tags into newlines, strips other tags, then decodes entities, so "A&lt;br/&gt;B
    /// &amp;amp; &lt;b&gt;C&lt;/b&gt;" becomes "A", a newline, then "B &amp; C".
    /// </summary>
    private static string Plain(string value) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "</?[a-zA-Z][^>]*>", ""));

    private void Position()
    {
        // EnsureHandle lets SetWindowPos work before the first Show. MaxHeight is the target
        // height in DIPs minus 140, floored at 180, so a 1080-pixel target at 150% gives 720 − 140
        // = 580.
        new WindowInteropHelper(this).EnsureHandle(); var dpi = VisualTreeHelper.GetDpi(this); MaxHeight = Math.Max(180, bounds.Height / dpi.DpiScaleY - 140);
        // Places the panel 24 and 70 DIPs in from the target's top-left, converted to pixels, as
        // topmost (-1), keeping its size and not activating it.
        SetWindowPos(Handle, new(-1), bounds.Left + (int)(24 * dpi.DpiScaleX), bounds.Top + (int)(70 * dpi.DpiScaleY), 0, 0, 0x0011);
    }
    /// <summary>
    /// Bumping generation here drops any photo that finishes after the panel hides.
    /// </summary>
    internal void Dismiss() { generation++; Hide(); }
}
