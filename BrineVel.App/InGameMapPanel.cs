/*
 * Shows a topmost overlay that does not take focus, lets the user switch map views and toggle
 * point categories, and displays a daily password for the current map. The host pushes state in
 * through Update and places the window with Present. The panel never changes the selection itself:
 * it raises ViewSelected, CategoryToggled, GroupSelected, GroupDeselected or HideRequested, and it
 * redraws on the next Update. RenderPassword draws whatever the DailyMapPasswords snapshot holds,
 * and RefreshPasswordAsync fetches new data, guarded by the refreshing flag and cancelled through
 * the lifetime token when the window closes. A one-minute timer runs only while the panel is
 * visible and fetches again once the day changes or the last attempt is old enough.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrineVel.Core;

namespace BrineVel.App;

internal sealed class InGameMapPanel : Window
{
    /// <summary>
    /// A record, so two choices are equal when Id and Label match; this lets Update compare the old
    /// and new arrays with SequenceEqual and keep the existing buttons when nothing changed.
    /// </summary>
    private sealed record Choice(string Id, string Label)
    {
        public override string ToString() => Label;
    }
    /// <summary>
    /// Starts empty, so the first Update that has at least one imaged view builds the picker
    /// buttons.
    /// </summary>
    private Choice[] choices = [];
    /// <summary>
    /// The Id from the last Update; clicking the picker entry with this Id closes the picker
    /// without raising ViewSelected.
    /// </summary>
    private string currentViewId = "";
    private readonly StackPanel body;
    private readonly TextBlock mapName;
    private readonly TextBlock mapMeta;
    private readonly TextBlock passwordLabel;
    private readonly TextBlock passwordCode;
    private readonly TextBlock passwordNote;
    private readonly TextBlock selectedCount;
    private readonly Button viewPicker;
    private readonly StackPanel viewChoices;
    private readonly ScrollViewer viewScroll;
    private readonly StackPanel categories;
    private readonly ScrollViewer categoryScroll;
    private readonly TextBlock state;
    private readonly Button refreshPassword;
    private readonly DailyMapPasswords passwords;
    private readonly DispatcherTimer passwordTimer;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Keeps each group's expanded state across Update calls, which rebuild every category widget;
    /// groups missing from it fall back to the default rule in Update.
    /// </summary>
    private readonly Dictionary<string, bool> expandedGroups = [];
    /// <summary>
    /// Blocks a second RefreshPasswordAsync while one is still awaiting, and switches the password
    /// note to its loading text.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Chooses the failure note and shortens the timer's retry interval from 10 to 2 minutes.
    /// </summary>
    private bool passwordFailed;
    /// <summary>
    /// Both start at their default values, so the first show or timer tick always sees a stale day
    /// and triggers a fetch.
    /// </summary>
    private DateTimeOffset lastPasswordAttempt;
    private DateOnly lastPasswordDay;
    /// <summary>
    /// The map name used to look up the password; Update sets it.
    /// </summary>
    private string currentMapName = "";

    internal event Action<string>? ViewSelected;
    internal event Action<string>? CategoryToggled;
    internal event Action<string[]>? GroupSelected;
    internal event Action<string[]>? GroupDeselected;
    internal bool SidebarLeft { get; set; }

    internal event Action? HideRequested;

    /// <summary>
    /// Reads zero until the native window exists, which is why Present calls EnsureHandle before
    /// using it.
    /// </summary>
    internal nint Handle => new WindowInteropHelper(this).Handle;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h, int n);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint h, int n, nint v);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(
        nint h, nint after, int x, int y, int w, int height, uint flags);
    /// <summary>
    /// Parses hex colour strings; the eight-digit form puts alpha first, so "#F0111E24" is a nearly
    /// opaque fill.
    /// </summary>
    private static SolidColorBrush Ink(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    internal InGameMapPanel(DailyMapPasswords? passwords = null)
    {
        // With no store supplied, builds one whose file sits under the user's local application
        // data folder.
        this.passwords = passwords ?? new(
            null,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrineVel", "daily-map-passwords.json"));
        Resources.MergedDictionaries.Add(new()
        {
            Source = new Uri("/BrineVel.App;component/InGameMapTheme.xaml",
                UriKind.Relative),
        });
        Title = "BrineVel 地图筛选";
        Width = 316;
        // Height follows the content up to MaxHeight, which Present recomputes from the game
        // window's height.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 740;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Combined with Topmost, showing the panel leaves keyboard focus on the window underneath.
        ShowActivated = false;
        Topmost = true;
        // WPF requires WindowStyle.None, set above, when AllowsTransparency is true; the
        // transparent background lets the Border's rounded corners show.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Foreground = Brushes.White;
        body = new();
        mapName = new()
        {
            FontSize = 19, FontWeight = FontWeights.SemiBold,
            Foreground = Ink("#F1F6F5"),
        };
        mapMeta = new()
        {
            FontSize = 11,
            Foreground = Ink("#93A9AD"),
            Margin = new(0, 4, 0, 0),
        };
        passwordLabel = new()
        {
            FontSize = 11,
            Foreground = Ink("#B5C8CB"),
        };
        passwordCode = new()
        {
            Name = "DailyPasswordCode",
            Text = "— — — —",
            FontFamily = new("Consolas"),
            FontSize = 32,
            FontWeight = FontWeights.Bold,
            Foreground = Ink("#F0D69A"),
            Margin = new(0, 5, 0, 2),
        };
        passwordNote = new()
        {
            FontSize = 10,
            Foreground = Ink("#8DA6AD"),
            TextWrapping = TextWrapping.Wrap,
        };
        selectedCount = new() { FontSize=10, Foreground=Ink("#82A59D"), VerticalAlignment=VerticalAlignment.Center };
        viewPicker = new()
        {
            Name = "MapViewPicker",
            Margin = new(0, 6, 0, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        viewChoices = new();
        viewScroll = new()
        {
            Name = "MapViewChoices",
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Visibility = Visibility.Collapsed,
        };
        categories = new();
        categoryScroll = new()
        {
            MaxHeight = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        state = new()
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 10,
            Foreground = Ink("#91ABA9"),
            Margin = new(0, 9, 0, 0),
            MaxHeight = 32,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        refreshPassword = new() { Content = "刷新", FontSize = 10, Padding = new(7, 3, 7, 3) };
        passwordTimer = new() { Interval = TimeSpan.FromMinutes(1) };
        lifetime = new();
        var collapse = new Button { Content="收起 −", FontSize=10,
            Padding=new(7,3,7,3) };
        DockPanel.SetDock(collapse, Dock.Right);
        // Closes the picker first, so expanding again shows the category list; the width shrinks
        // from 316 to 206 while the body is hidden.
        collapse.Click += (_, _) =>
        {
            SetPickerOpen(false);
            body.Visibility = body.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            Width = body.Visibility == Visibility.Visible ? 316 : 206;
            collapse.Content = body.Visibility == Visibility.Visible
                ? "收起 −" : "展开 +";
        };
        Content = new Border
        {
            Child = new StackPanel
            {
                Margin = new(14, 12, 14, 12),
                Children =
                {
                    new DockPanel
                    {
                        Margin = new(0, 0, 0, 12),
                        Children =
                        {
                            collapse,
                            new StackPanel { Orientation = Orientation.Horizontal,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children = {
                                    new Border { Width=3, Height=13, Background=Ink("#54DFBB"),
                                        CornerRadius=new(1), Margin=new(0,0,8,0) },
                                    new TextBlock { Text="BRINEVEL", FontSize=11,
                                        FontWeight=FontWeights.Bold, Foreground=Ink("#D7E8E4") },
                                } },
                        }
                    },
                    body
                }
            },
            CornerRadius = new(9),
            Background = Ink("#F0111E24"),
            BorderBrush = Ink("#3B5155"),
            BorderThickness = new(1)
        };
        // These assignments replace the Margin given in the initializer above, so the picker ends
        // with a 10-unit bottom margin.
        viewPicker.Padding = new(10); viewPicker.Margin=new(0,0,0,10);
        // The picker's content is a DockPanel: the switch hint is docked right (set just below),
        // and the map name and meta fill the rest.
        viewPicker.Content = new DockPanel {
            Children = {
                new TextBlock { Text="切换  ▾", FontSize=10, Foreground=Ink("#6DE0BF"),
                    VerticalAlignment=VerticalAlignment.Center, Margin=new(8,0,0,0) },
                new StackPanel { Children={ mapName, mapMeta } } } };
        ((TextBlock)((DockPanel)viewPicker.Content).Children[0]).SetValue(DockPanel.DockProperty, Dock.Right);
        // Each click toggles between the view list and the category list.
        viewPicker.Click += (_, _) => SetPickerOpen(viewScroll.Visibility != Visibility.Visible);
        viewScroll.Content = viewChoices;
        categoryScroll.Content = categories;
        body.Children.Add(viewPicker);
        body.Children.Add(viewScroll);
        // A DockPanel fills with its last child, so the docked refresh button is added before the
        // label and the label takes the remaining width.
        DockPanel.SetDock(refreshPassword, Dock.Right);
        var passwordPanel = new StackPanel
        {
            Children =
            {
                new DockPanel
                {
                    Children=
                    {
                        refreshPassword,
                        passwordLabel
                    }
                },
                passwordCode,
                passwordNote
            }
        };
        body.Children.Add(new Border
        {
            Child = passwordPanel,
            Padding = new(12, 9, 12, 10),
            Margin = new(0, 0, 0, 12),
            CornerRadius = new(6),
            Background = Ink("#202C30"),
            BorderBrush = Ink("#495044"),
            BorderThickness = new(1),
        });
        DockPanel.SetDock(selectedCount, Dock.Right);
        body.Children.Add(new DockPanel
        {
            Margin = new(0, 0, 0, 2),
            Children={ selectedCount, new TextBlock { Text="点位筛选", FontSize=12,
                FontWeight=FontWeights.SemiBold } }
        });
        body.Children.Add(categoryScroll);
        body.Children.Add(state);
        var hideButton = new Button
        {
            Content = "隐藏面板     Ctrl + Alt + M",
            FontSize = 10,
            Margin = new(0, 10, 0, 0),
            Padding = new(5, 7, 5, 7)
        };
        hideButton.Click += (_, _) => HideRequested?.Invoke();
        body.Children.Add(hideButton);
        refreshPassword.Click += async (_, _) => await RefreshPasswordAsync();
        // Re-renders every minute so the date label rolls over at midnight. It then fetches if the
        // day changed, or 2 minutes after a failed attempt (10 after a success); a failure at
        // 12:00 is retried on the 12:02 tick.
        passwordTimer.Tick += async (_, _) =>
        {
            RenderPassword();
            if (lastPasswordDay != DailyMapPasswords.Today
                || DateTimeOffset.UtcNow - lastPasswordAttempt
                    >= TimeSpan.FromMinutes(passwordFailed ? 2 : 10))
                await RefreshPasswordAsync();
        };
        // Hiding closes the picker and stops the timer. Showing restarts it and fetches on a day
        // change or after 10 minutes, whether or not the last attempt failed.
        IsVisibleChanged += async (_, _) =>
        {
            if (!IsVisible)
            {
                SetPickerOpen(false);
                passwordTimer.Stop();
                return;
            }
            passwordTimer.Start();
            RenderPassword();
            if (lastPasswordDay != DailyMapPasswords.Today
                || DateTimeOffset.UtcNow - lastPasswordAttempt >= TimeSpan.FromMinutes(10))
                await RefreshPasswordAsync();
        };
        // Cancelling lifetime aborts any fetch in flight and makes later RefreshPasswordAsync
        // calls return at once.
        Closed += (_, _) =>
        {
            passwordTimer.Stop();
            lifetime.Cancel();
            lifetime.Dispose();
        };
        // SourceInitialized is the first point where the HWND exists. The code ORs
        // WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE into the extended style (index -20), keeping the
        // panel out of Alt+Tab and stopping clicks from activating it.
        SourceInitialized += (_, _) =>
        {
            var extendedStyle = GetWindowLongPtr(Handle, -20);
            SetWindowLongPtr(Handle, -20, new(extendedStyle.ToInt64() | 0x00000080 | 0x08000000));
        };
    }

    /// <summary>
    /// Rebuilds the view picker only when its list of choices changed, but rebuilds the category
    /// tiles on every call, so the highlight and counts reflect the passed selection.
    /// </summary>
    internal void Update(
        IReadOnlyList<MapCatalogView> all,
        MapCatalogView current,
        IReadOnlyCollection<string> selected,
        IReadOnlyDictionary<string, BitmapSource>? icons = null,
        IReadOnlyDictionary<string, string>? categoryIcons = null)
    {
        // Only views that have an Image become choices; each label joins map, mode and floor with
        // " · ".
        var viewChoices = all.Where(v => v.Image is not null)
            .Select(v => new Choice(v.Id, $"{v.MapName} · {v.Mode} · {v.Floor}")).ToArray();
        if (!choices.SequenceEqual(viewChoices))
        {
            choices = viewChoices;
            this.viewChoices.Children.Clear();
            foreach (var choice in choices)
            {
                var button = new Button
                {
                    Tag = choice.Id,
                    Content = new TextBlock
                    {
                        Text = choice.Label,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12,
                    },
                    Margin=new(0,0,0,4),
                    Padding = new(8),
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                // Closes over this choice and compares it against currentViewId at click time, so
                // it sees the latest Update.
                button.Click += (_, _) =>
                {
                    SetPickerOpen(false);
                    if (choice.Id != currentViewId) ViewSelected?.Invoke(choice.Id);
                };
                this.viewChoices.Children.Add(button);
            }
        }
        currentViewId = current.Id; currentMapName = current.MapName;
        mapName.Text = current.MapName;
        mapMeta.Text = current.Mode + "  /  " + current.Floor;
        selectedCount.Text=$"已选 {selected.Count} 类";
        RenderPassword();
        viewPicker.Tag = $"{current.MapName} · {current.Mode} · {current.Floor}";
        UpdatePickerLabel();
        // Every child here is a Button whose Tag is a view Id, so the current view gets the green
        // background and the rest the neutral one.
        foreach (Button v in this.viewChoices.Children)
            v.Background = new SolidColorBrush((string)v.Tag==currentViewId
                ? Color.FromRgb(23,63,52) : Color.FromRgb(32,46,51));
        categories.Children.Clear();
        // Fixed display order for groups; an unlisted group gets key 99, and because OrderBy is
        // stable, such groups keep their order of first appearance after the listed ones.
        string[] groups = ["刷红刷卡","物资点","出生点","撤离点","首领","行动接取站","钓鱼点","其他点位"];
        // Within a group, these categories come first in this order.
        string[] priority = [
            "保险箱", "小保险箱", "服务器", "电脑", "电脑机箱",
            "武器箱", "大武器箱", "弹药箱", "工具柜", "收纳盒",
            "一件衣服", "军用医疗包"];
        // Flattens point–category pairs, groups them by category name and keeps the first point
        // and the count; categories are then grouped by that first point's Group. A category found
        // on 3 points shows count 3 and sits in the group of the first of those points.
        foreach (var group in current.Points
            .SelectMany(p => p.FilterCategories.Select(c => new { c, p }))
            .GroupBy(x => x.c)
            .Select(g => new { Name=g.Key, Point=g.First().p, Count=g.Count() })
            .GroupBy(c => c.Point.Group)
            .OrderBy(g => { int i = Array.IndexOf(groups,g.Key); return i<0?99:i; }))
        {
            var head = new DockPanel { Margin=new(0,10,0,8) };
            var clear = new Button { Content="取消全选", Padding=new(4,2,4,2), FontSize=12,
                Margin=new(4,0,0,0) };
            // Both bulk buttons send every category name in this group, whether or not it is
            // selected.
            clear.Click += (_,_) => GroupDeselected?.Invoke(group.Select(c=>c.Name).ToArray());
            DockPanel.SetDock(clear, Dock.Right); head.Children.Add(clear);
            var selectAll = new Button { Content="全选", Padding=new(5,2,5,2) };
            selectAll.Click += (_,_) => GroupSelected?.Invoke(group.Select(c=>c.Name).ToArray());
            DockPanel.SetDock(selectAll, Dock.Right); head.Children.Add(selectAll);
            // With no remembered state, the first four listed groups start expanded and all others
            // start collapsed.
            bool expanded = expandedGroups.GetValueOrDefault(
                group.Key,
                group.Key is "刷红刷卡" or "物资点" or "出生点" or "撤离点");
            WrapPanel tiles = new() { Visibility = expanded ? Visibility.Visible : Visibility.Collapsed };
            Button title = new()
            {
                Content = (expanded ? "▾  " : "▸  ") + group.Key,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                BorderThickness = new(0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Changes visibility in place and records the choice, so the next rebuild in Update
            // restores it.
            title.Click += (_, _) =>
            {
                expanded = !expanded;
                expandedGroups[group.Key] = expanded;
                tiles.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                title.Content = (expanded ? "▾  " : "▸  ") + group.Key;
            };
            head.Children.Add(title);
            categories.Children.Add(head);
            categories.Children.Add(tiles);
            // Sort key: a category whose icon key starts with "exclusive_" gets -3, then "刷卡点" -2,
            // then "刷红点" -1, then its index in priority (so "武器箱" gets 5), and anything else 99 in
            // its original order.
            foreach (var category in group.OrderBy(c =>
                categoryIcons?.GetValueOrDefault(c.Name)?.StartsWith("exclusive_", StringComparison.Ordinal)==true
                    ? -3 : c.Name == "刷卡点" ? -2 : c.Name == "刷红点" ? -1
                    : (Array.IndexOf(priority,c.Name) is {} priorityIndex and >=0 ? priorityIndex : 99)))
            {
                bool active = selected.Contains(category.Name);
                var color = active ? Brushes.MediumSpringGreen : Brushes.LightGray;
                var iconStack = new StackPanel { Width=68, Margin=new(0,0,0,5) };
                var iconHost = new Grid { Width=54, Height=48 };
                BitmapSource? categoryImage = null;
                // The icon key comes from categoryIcons when it maps this name, otherwise from the
                // first point's Icon. Without an icon dictionary or a hit, the tile shows up to
                // the first two characters of the name.
                var icon = icons is not null
                    && icons.TryGetValue(categoryIcons?.GetValueOrDefault(category.Name)
                        ?? category.Point.Icon,
                        out categoryImage);
                if (icon)
                    iconHost.Children.Add(new Image { Source = categoryImage, Stretch = Stretch.Uniform, Margin=new(2) });
                else
                    iconHost.Children.Add(new TextBlock
                    {
                        Text = category.Name[..Math.Min(2, category.Name.Length)],
                        Foreground = color,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    });
                // The count badge overlays the bottom-right corner of the icon.
                iconHost.Children.Add(new TextBlock
                {
                    Text = category.Count.ToString(),
                    FontSize = 10,
                    Foreground = Brushes.White,
                    Background = Ink("#223238"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Padding = new(3,0,3,0),
                });
                var iconButton = new Button
                {
                    Content = new Border
                    {
                        Child = iconHost,
                        CornerRadius = new(5),
                        BorderBrush = active ? Ink("#54DABB") : Ink("#35474C"),
                        BorderThickness = new(1),
                        Background = active ? Ink("#183D37") : Ink("#19282E"),
                    },
                    Padding=new(0), BorderThickness=new(0),
                    Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ToolTip = $"{category.Name} · {category.Count} 个候选点",
                };
                // Toggling only raises the event; the tile's look changes when the host calls
                // Update again.
                iconButton.Click += (_,_) => CategoryToggled?.Invoke(category.Name);
                iconStack.Children.Add(iconButton);
                iconStack.Children.Add(new TextBlock
                {
                    Text = category.Name,
                    FontSize=10,
                    Foreground=color,
                    TextWrapping=TextWrapping.Wrap,
                    TextAlignment=TextAlignment.Center,
                    Width=58,
                    Height=30,
                    Margin=new(0,4,12,0),
                });
                tiles.Children.Add(iconStack);
            }
            // A thin separator follows each group.
            categories.Children.Add(new Border
            {
                Height=1,
                Background=new SolidColorBrush(Color.FromRgb(49,70,61)),
                Margin=new(0,3,0,4)
            });
        }
    }

    /// <summary>
    /// Precedence: a known code wins, then the loading text, then the failure text, then the
    /// not-yet-published text. A code "1234" is shown as "1 2 3 4"; a missing snapshot or code
    /// shows dashes.
    /// </summary>
    internal void RenderPassword()
    {
        var day = DailyMapPasswords.Today;
        var code = passwords.Snapshot?.ForMap(currentMapName, day);
        passwordLabel.Text = $"每日密码  ·  {day:MM.dd}";
        passwordCode.Text = code is null ? "— — — —" : string.Join(" ", code.ToCharArray());
        passwordNote.Text = code is not null ? currentMapName + " · 来源 18183"
            : refreshing ? "正在获取今日密码…"
            : passwordFailed ? "暂时无法获取 · 点击刷新重试"
            : "今日密码尚未更新";
        // The button stays disabled while a fetch is running, matching the guard in
        // RefreshPasswordAsync.
        refreshPassword.IsEnabled = !refreshing;
    }

    internal async Task RefreshPasswordAsync()
    {
        if (refreshing || lifetime.IsCancellationRequested) return;
        refreshing = true;
        // Recorded before awaiting, so retry intervals are measured from the start of the attempt,
        // and the timer does not start another one meanwhile.
        lastPasswordAttempt = DateTimeOffset.UtcNow;
        lastPasswordDay = DailyMapPasswords.Today;
        RenderPassword();
        try
        {
            await passwords.RefreshAsync(lastPasswordDay, lifetime.Token);
            passwordFailed = false;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) when (exception is
            System.Net.Http.HttpRequestException or OperationCanceledException
            or System.Text.Json.JsonException or InvalidDataException) { passwordFailed = true; }
        finally
        {
            refreshing = false;
            // Skips rendering once the window has closed.
            if (!lifetime.IsCancellationRequested) RenderPassword();
        }
    }

    private void UpdatePickerLabel() => viewPicker.ToolTip=$"{viewPicker.Tag} · 点击切换地图";

    /// <summary>
    /// The view list and the category list are never visible together.
    /// </summary>
    private void SetPickerOpen(bool open)
    {
        viewScroll.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        categoryScroll.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        UpdatePickerLabel();
    }

    /// <summary>
    /// Positions the panel 10 units inside the left or right edge and 70 units below the top of the
    /// given bounds, scaling DIPs by the DPI. With Width 316 at scale 1.5 on the right, x = Left +
    /// Width − 489 and y = Top + 105. It passes HWND_TOPMOST (-1) with SWP_NOSIZE and
    /// SWP_NOACTIVATE.
    /// </summary>
    internal void Present(WindowRect bounds, string message)
    {
        // Creates the HWND before the first Show, so Handle is non-zero for SetWindowPos.
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        var scale = VisualTreeHelper.GetDpi(this);
        SetWindowPos(Handle, new(-1),
            SidebarLeft ? bounds.Left + (int)(10*scale.DpiScaleX)
                : bounds.Left + bounds.Width - (int)((Width+10)*scale.DpiScaleX),
            bounds.Top + (int)(70 * scale.DpiScaleY), 0, 0, 0x0001 | 0x0010);
        state.Text = message;
        // Converts the bounds height to DIPs, minus 100 and at least 160. For 1080 pixels at scale
        // 1.5 this gives 620, so the category list caps at min(380, 290) = 290 and the view list
        // at 240.
        MaxHeight = Math.Max(160, bounds.Height / scale.DpiScaleY - 100);
        categoryScroll.MaxHeight = Math.Min(380, Math.Max(48, MaxHeight - 330));
        viewScroll.MaxHeight = Math.Min(240, Math.Max(60, MaxHeight - 330));
        // An already visible panel is only moved and given the new message.
        if (!IsVisible) Show();
    }
}
