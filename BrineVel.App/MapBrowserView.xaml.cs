/*
 * Drives a WPF panel that browses offline map data and configures an in-game overlay and minimap.
 * Loading starts in InitializeAsync, which reads the catalog and icons off the UI thread and then
 * fills the map, mode and floor pickers. Choosing a floor runs ChangeViewAsync, which rebuilds
 * both sets of category tiles, filters the points and loads the base image. Category selection
 * lives in one shared set that survives view changes, and every filter change flows through
 * ApplyFilter into the map surface, the result list, the saved preferences and the running overlay
 * sessions. Async loads keep a generation ticket and drop their results once a later load, an
 * unload or a revocation has bumped it. A changing flag stops programmatic selection changes from
 * re-entering the handlers.
 */
using BrineVel.App.Minimap;
using BrineVel.App.MapTracking;
using BrineVel.ClientObservability;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrineVel.Recognition;
using BrineVel.Platform.Windows;
using BrineVel.GameOptimization;

namespace BrineVel.App;

internal sealed partial class MapBrowserView : UserControl
{
    /// <summary>
    /// Where preferences are saved. InitializeConfiguration sets it once, and SaveConfiguration
    /// writes to disk only when it is non-null.
    /// </summary>
    private string? preferencesPath;
    private MapRecognitionPreferences preferences = new();
    /// <summary>
    /// Stays false until InitializeConfiguration has copied the loaded preferences into the
    /// controls. ConfigurationChanged and SaveConfiguration return early until then, so early
    /// events can't write control defaults over the saved file.
    /// </summary>
    private bool configurationReady;
    /// <summary>
    /// True while display mode 0 is selected. The sidebar switch is then forced off and disabled,
    /// and SaveConfiguration leaves preferences.Sidebar alone so the earlier choice can be restored
    /// when another mode is chosen.
    /// </summary>
    private bool displayModeSuppressesSidebar;
    private readonly string directory;
    /// <summary>
    /// Checked before loads, overlay start and photo viewing. A false result tears things down
    /// through RevokeAccess or StopInGameMap.
    /// </summary>
    private readonly Func<bool> isAuthorized;
    private readonly Func<WindowTarget>? findGameTarget;
    private MapCatalog? catalog;
    /// <summary>
    /// Set around programmatic changes to the pickers, search box and result list, so their change
    /// handlers skip reloading or refiltering.
    /// </summary>
    private bool changing;
    private bool sidebarCollapsed;
    private bool showingResults;
    /// <summary>
    /// Bumped by every catalog load, view change, unload and revocation. An async load keeps its
    /// own copy and discards its result if the field has moved on.
    /// </summary>
    private long generation;
    /// <summary>
    /// Same ticket scheme for the detail photo: ShowPoint bumps it on each selection, so a photo
    /// for a previously shown point is never displayed.
    /// </summary>
    private long detailGeneration;
    /// <summary>
    /// Cancels the base image read of the previous view; replaced on each ChangeViewAsync.
    /// </summary>
    private CancellationTokenSource? imageRead;

    private void InitializeConfiguration(string? path)
    {
        // With no path given, preferences go to settings/map-recognition.json under the runtime
        // profile's local root.
        preferencesPath = path ?? Path.Combine(BrineVel.Platform.Windows.ClientRuntimeProfile.Resolve().LocalRoot, "settings", "map-recognition.json");
        if (preferencesPath is not null && File.Exists(preferencesPath))
        {
            // When the JSON file is present, its values override the sidebar and display mode that
            // the constructor read from the separate text files, because this runs after those
            // reads.
            preferences = MapRecognitionPreferences.Load(preferencesPath);
            inGameSidebarSwitch.IsChecked = preferences.Sidebar;
            // Index 0 stands for automatic (a null mode), and a stored mode n maps to index n + 1;
            // for example, mode 2 selects index 3. SelectedDisplayMode reverses this mapping.
            inGameDisplayMode.SelectedIndex = preferences.DisplayMode is { } displayMode ? displayMode + 1 : 0;
        }
        // A union rather than an assignment, so categories already in the set are kept.
        selectedCategories.UnionWith(preferences.Categories);
        configMinimap.IsChecked = preferences.MinimapEnabled;
        configMinimap.Click += (_, _) =>
        {
            // Turning the minimap on also switches floor tracking to automatic; turning it off
            // leaves AutomaticFloor as it was.
            if (configMinimap.IsChecked == true)
            {
                preferences.AutomaticFloor = true;
            }

            // Saves first, then updates the summaries and refreshes the overlay, so
            // RefreshInGameMap and RefreshMinimap read the new MinimapEnabled and AutomaticFloor
            // values.
            SaveConfiguration();
            UpdateConfigurationTiles();
            RefreshInGameMap();
        };
        configNames.IsChecked = preferences.ShowNames;
        configCluster.IsChecked = preferences.Cluster;
        configMarkerSize.Value = preferences.MarkerSize;
        configOpacity.Value = preferences.Opacity;
        configPosition.SelectedIndex = preferences.SidebarLeft ? 0 : 1;
        // Handlers are attached after the initial values are set, so loading does not fire a save
        // for each control.
        configNames.Click += (_, _) => ConfigurationChanged();
        configCluster.Click += (_, _) => ConfigurationChanged();
        configMarkerSize.ValueChanged += (_, _) => ConfigurationChanged();
        configOpacity.ValueChanged += (_, _) => ConfigurationChanged();
        configPosition.SelectionChanged += (_, _) => ConfigurationChanged();
        inGameDisplayMode.SelectionChanged += (_, _) => ConfigurationChanged();
        // The configuration layout follows the control width; the constructor attaches a second
        // SizeChanged handler for the map workspace.
        SizeChanged += (_, _) => LayoutConfiguration();
        configurationReady = true;
        // Runs once now so the sidebar switch reflects the loaded display mode before the user
        // touches anything.
        UpdateDisplayModeConfiguration();
        UpdateAppearanceLabels();
    }

    private void ConfigurationChanged()
    {
        if (!configurationReady)
        {
            return;
        }

        // Display mode is reconciled first because it can flip the sidebar switch that
        // SaveConfiguration and the overlay read next.
        UpdateDisplayModeConfiguration();
        UpdateAppearanceLabels();
        SaveConfiguration();
        if (inGameMap is not null)
        {
            inGameMap.SidebarEnabled = inGameSidebarSwitch.IsChecked == true;
        }

        // Opacity is kept as 0 to 100 in the slider and passed on as a 0 to 1 fraction; for
        // example, 75 becomes 0.75.
        inGameMap?.ConfigureAppearance(
            configNames.IsChecked is true,
            configCluster.IsChecked is true,
            configMarkerSize.Value,
            configOpacity.Value / 100d,
            configPosition.SelectedIndex == 0);
        minimap?.ConfigureOpacity(configOpacity.Value / 100d);
    }

    private void SaveConfiguration()
    {
        if (!configurationReady)
        {
            return;
        }

        // Keeps the last saved view id when no view is loaded, such as before the catalog finishes
        // loading.
        preferences.ViewId = CurrentView?.Id ?? preferences.ViewId;
        // Stored sorted, so the saved order doesn't depend on the order in which categories were
        // clicked.
        preferences.Categories = selectedCategories.Order().ToArray();
        preferences.MinimapEnabled = configMinimap.IsChecked == true;
        if (!displayModeSuppressesSidebar)
        {
            preferences.Sidebar = inGameSidebarSwitch.IsChecked == true;
        }

        preferences.DisplayMode = SelectedDisplayMode;
        preferences.ShowNames = configNames.IsChecked is true;
        preferences.Cluster = configCluster.IsChecked is true;
        preferences.MarkerSize = configMarkerSize.Value;
        preferences.Opacity = configOpacity.Value;
        preferences.SidebarLeft = configPosition.SelectedIndex == 0;
        // Without a path the preferences object is still updated in memory; it just isn't written.
        if (preferencesPath is null)
        {
            return;
        }

        try
        {
            preferences.Save(preferencesPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed write is reported, but the in-memory settings stay in effect.
            inGameStatus.Text = "设置已生效，但未能保存。请检查配置目录权限。";
        }
    }

    private void UpdateAppearanceLabels()
    {
        // The 0 format rounds the slider values to whole numbers for display.
        sizeLabel.Text = $"{configMarkerSize.Value:0} px";
        opacityLabel.Text = $"{configOpacity.Value:0}%";
    }

    private void LayoutConfiguration()
    {
        // Below 732 px wide, the secondary column moves under the primary one (row 1, column 0),
        // and the gap and third column collapse to zero width.
        var compact = ActualWidth < 732;
        Grid.SetColumn(configSecondary, compact ? 0 : 2);
        Grid.SetRow(configSecondary, compact ? 1 : 0);
        configColumns.ColumnDefinitions[0].Width = new GridLength(compact ? 1 : 1.35, GridUnitType.Star);
        configColumns.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 18);
        configColumns.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        configSecondary.Margin = compact ? new Thickness(0, 16, 0, 0) : default;
        configurationContent.Margin = new Thickness(compact ? 16 : 24, 23, compact ? 16 : 24, 22);
    }

    /// <summary>
    /// Sort key for configuration tiles; smaller values sort first. Categories whose catalog icon
    /// name starts with exclusive_ get 0 and the two named categories get 1 and 2. The twelve
    /// listed names get 3 to 14 by position, so the fourth name, at index 3, gets 6. Everything
    /// else gets 100.
    /// </summary>
    internal static int CategoryPriority(string category, MapCatalog catalog)
    {
        if (catalog.CategoryIcons.GetValueOrDefault(category)?.StartsWith("exclusive_", StringComparison.Ordinal) == true)
        {
            return 0;
        }

        if (category == "刷卡点")
        {
            return 1;
        }

        if (category == "刷红点")
        {
            return 2;
        }

        // The is >= 0 and var index pattern both checks that the name was found and captures its
        // position.
        if (Array.IndexOf(
            [
                "保险箱", "小保险箱", "服务器", "电脑", "电脑机箱",
                "武器箱", "大武器箱", "弹药箱", "工具柜",
                "收纳盒", "一件衣服", "军用医疗包"
            ],
            category) is >= 0 and var index)
        {
            return index + 3;
        }

        return 100;
    }

    /// <summary>
    /// Configuration tiles keyed by category name; rebuilt per view and kept separate from the
    /// sidebar tiles in tiles.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> configurationTiles = [];

    private void BuildConfigurationCategories()
    {
        configurationTiles.Clear();
        configCategories.Children.Clear();
        if (CurrentView is null || catalog is null)
        {
            return;
        }

        // A point can belong to several categories, so points are flattened into (category, point)
        // pairs before grouping. OrderBy is stable, so categories sharing a priority keep their
        // first-appearance order.
        foreach (var category in CurrentView.Points
            .SelectMany(p => p.FilterCategories.Select(c => (Category: c, Point: p)))
            .GroupBy(p => p.Category)
            .OrderBy(c => CategoryPriority(c.Key, catalog)))
        {
            // The first point of a category supplies the fallback icon when the catalog has no
            // category icon.
            var representative = category.First().Point;
            var content = new StackPanel { Margin = new Thickness(3, 7, 3, 5) };
            var icon = new Grid { Height = 50 };
            if (icons.TryGetValue(catalog.CategoryIcons.GetValueOrDefault(category.Key) ?? representative.Icon, out var bitmap))
            {
                icon.Children.Add(new Image { Source = bitmap, Width = 50, Height = 50, Stretch = Stretch.Uniform });
            }
            else
            {
                // Without a matching icon, the tile shows up to the first two characters of the
                // name.
                icon.Children.Add(new TextBlock
                {
                    Text = category.Key[..Math.Min(2, category.Key.Length)],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Muted
                });
            }

            content.Children.Add(icon);
            var title = new TextBlock
            {
                Text = category.Key,
                FontSize = 11,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Binds the caption colour to the enclosing ToggleButton, so it follows whatever the
            // tile's style sets for the checked and unchecked states.
            title.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ToggleButton), 1)
            });
            content.Children.Add(title);
            var tile = new ToggleButton
            {
                Content = content,
                Tag = category.Key,
                Margin = new Thickness(0, 0, 9, 9),
                Style = (Style)FindResource("DraftItem"),
                ToolTip = $"{category.Key} · {category.Count()} 个候选点"
            };
            // Clicks go through ToggleCategory, which ignores names missing from the sidebar
            // tiles. Both tile sets are built from the current view's point categories, so their
            // names match.
            tile.Click += (_, _) => ToggleCategory(category.Key);
            configurationTiles.Add(category.Key, tile);
            configCategories.Children.Add(tile);
        }

        UpdateConfigurationTiles();
    }

    private void UpdateConfigurationTiles()
    {
        // The checked state mirrors selectedCategories. UpdateTileStates calls this method, so
        // both tile sets stay in step.
        foreach (var (category, tile) in configurationTiles)
        {
            tile.IsChecked = selectedCategories.Contains(category);
        }

        // The selection can include categories from other views, because view changes never clear
        // the set. For example, five selected with three present here shows three selected and two
        // kept.
        var selected = configurationTiles.Keys.Count(selectedCategories.Contains);
        configCategorySummary.Text = $"当前已选 {selected} 类"
            + (selectedCategories.Count > selected ? $" · 另保留 {selectedCategories.Count - selected} 类勾选" : " · 切图保留勾选");
        // The automatic-floor suffix appears only when the detector supports this view and
        // automatic floor is on.
        configMapSummary.Text = $"{CurrentView?.MapName} · {CurrentView?.Mode} · {CurrentView?.Floor}"
            + (catalog is not null && CurrentView is not null && MapFloorHintDetector.Supports(catalog, CurrentView) && preferences.AutomaticFloor ? " · 自动楼层" : "");
        UpdateAppearanceLabels();
    }

    private void ConfigAll_Click(object sender, RoutedEventArgs e)
    {
        // Selects only the categories that have tiles in the current view, adding to any kept from
        // other views.
        selectedCategories.UnionWith(configurationTiles.Keys);
        UpdateTileStates();
        ApplyFilter();
    }

    private void ConfigFloor_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to offer until a view's floors are loaded.
        if (floors.Items.Count == 0)
        {
            return;
        }

        var menu = new ContextMenu();
        // The automatic entry appears only for views the floor detector supports.
        if (catalog is not null
            && CurrentView is not null
            && MapFloorHintDetector.Supports(catalog, CurrentView))
        {
            var automatic = new MenuItem
            {
                Header = "自动识别建筑与楼层",
                IsCheckable = true,
                IsChecked = preferences.AutomaticFloor
            };
            // Choosing automatic keeps the current view and only passes the flag on to the overlay
            // and minimap through RefreshInGameMap.
            automatic.Click += (_, _) =>
            {
                preferences.AutomaticFloor = true;
                SaveConfiguration();
                UpdateConfigurationTiles();
                RefreshInGameMap();
            };
            menu.Items.Add(automatic);
            menu.Items.Add(new Separator());
        }

        foreach (MapCatalogView view in floors.Items)
        {
            var item = new MenuItem
            {
                Header = view.FloorLabel,
                IsCheckable = true,
                IsChecked = ReferenceEquals(view, CurrentView) && !preferences.AutomaticFloor
            };
            // Picking a floor by hand turns automatic mode off before switching.
            item.Click += (_, _) => ChooseManualView(view.Id);
            menu.Items.Add(item);
        }

        menu.PlacementTarget = (FrameworkElement)sender;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Used for user choices from the menu and from the overlay's ViewSelected event. Automatic
    /// picks call ChooseView directly, so AutomaticFloor stays on.
    /// </summary>
    private void ChooseManualView(string id)
    {
        preferences.AutomaticFloor = false;
        SaveConfiguration();
        ChooseView(id);
    }

    private void UpdateDisplayModeConfiguration()
    {
        // Mode 0 (index 1) suppresses the sidebar. On entering it, the current switch state is
        // saved into preferences.Sidebar and the switch is forced off; on leaving it, that saved
        // state is put back. The branch runs only on a change, so repeated calls don't overwrite
        // the saved state with the forced false.
        var suppressesSidebar = SelectedDisplayMode == 0;
        if (suppressesSidebar != displayModeSuppressesSidebar)
        {
            if (suppressesSidebar)
            {
                preferences.Sidebar = inGameSidebarSwitch.IsChecked == true;
                inGameSidebarSwitch.IsChecked = false;
            }
            else
            {
                inGameSidebarSwitch.IsChecked = preferences.Sidebar;
            }

            displayModeSuppressesSidebar = suppressesSidebar;
        }

        inGameSidebarSwitch.IsEnabled = !suppressesSidebar;
        configDisplayNote.Text = suppressesSidebar
            ? "全屏已禁用点位点击，筛选悬浮窗与详情框自动关闭。"
            : "请与游戏当前模式一致；游戏切换模式后，这里也要同步切换。";
    }

    /// <summary>
    /// The current floor view: null before loading, after revocation, or when no floor is selected.
    /// </summary>
    internal MapCatalogView? CurrentView { get; private set; }
    /// <summary>
    /// Read-only views of UI state for callers outside this control.
    /// </summary>
    internal string DetailText => detail.Text;
    internal string StatusText => status.Text;
    internal bool IsDetailOpen => detailPanel.Visibility == Visibility.Visible;
    internal bool IsSidebarCollapsed => sidebarCollapsed;
    internal IReadOnlyCollection<string> SelectedCategories => selectedCategories;
    internal int CategoryTileCount => tiles.Count;
    internal BitmapSource? DetailPhoto => detailPhoto.Source as BitmapSource;
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(36, 118, 83));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(100, 118, 108));
    private readonly List<Window> photoWindows = [];
    /// <summary>
    /// These gates let only one detail photo read and one base image read run at a time on the
    /// thread pool.
    /// </summary>
    private readonly SemaphoreSlim detailReadGate = new(1, 1);
    private readonly SemaphoreSlim imageReadGate = new(1, 1);
    /// <summary>
    /// Icon bitmaps keyed by icon name; replaced on each catalog load and cleared on revocation.
    /// </summary>
    private Dictionary<string, BitmapSource> icons = [];
    /// <summary>
    /// The shared category selection. It survives view changes and is also changed by the in-game
    /// overlay's events.
    /// </summary>
    private readonly HashSet<string> selectedCategories = [];
    /// <summary>
    /// Sidebar tiles and their caption labels for the current view, keyed by category name.
    /// UpdateTileStates looks up a label for every tile, so both dictionaries are filled together.
    /// </summary>
    private readonly Dictionary<string, ToggleButton> tiles = [];
    private readonly Dictionary<string, TextBlock> tileLabels = [];

    /// <summary>
    /// The Pending tasks expose the latest started load so callers can await it; each is replaced
    /// whenever a newer load starts.
    /// </summary>
    internal Task PendingOverlayLoad { get; private set; } = Task.CompletedTask;

    internal MapCanvas MapSurface { get; } = new();

    /// <summary>
    /// Points that pass the search text and the selected categories; shared with the map surface,
    /// result list, overlay and minimap.
    /// </summary>
    internal IReadOnlyList<MapCatalogPoint> FilteredPoints { get; private set; } = [];

    internal Task PendingLoad { get; private set; } = Task.CompletedTask;

    internal Task PendingDetailLoad { get; private set; } = Task.CompletedTask;

    internal Task PendingMinimapLoad { get; private set; } = Task.CompletedTask;

    public MapBrowserView(
        string directory,
        Func<bool>? isAuthorized = null,
        string? preferencesPath = null,
        Func<WindowTarget>? findGameTarget = null)
    {
        this.directory = directory;
        // With no authorization callback, every access check fails.
        this.isAuthorized = isAuthorized ?? (() => false);
        this.findGameTarget = findGameTarget;
        InitializeComponent();
        mapHost.Children.Add(MapSurface);
        SelectMapTab(true);
        // Order matters here: the sidebar and display-mode text files are read before
        // InitializeConfiguration, whose JSON values win when that file exists.
        try
        {
            // A missing file, or any content other than off, turns the sidebar on.
            inGameSidebarSwitch.IsChecked = !File.Exists(SidebarPreferencePath) || File.ReadAllText(SidebarPreferencePath) != "off";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 配置栏不应因偏好文件失效而影响地图浏览。
        }

        try
        {
            // The stored text is parsed by GameDisplayModeReader.ParsePreference; a null result
            // selects automatic (index 0), and a mode n selects index n + 1.
            inGameDisplayMode.SelectedIndex = File.Exists(DisplayModePreferencePath)
                && GameDisplayModeReader.ParsePreference(File.ReadAllText(DisplayModePreferencePath)) is { } displayMode
                    ? displayMode + 1 : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        // This handler is attached before InitializeConfiguration adds its own. A display-mode
        // change therefore updates the overlay and writes the text file, and the later handler
        // then saves the JSON preferences.
        inGameDisplayMode.SelectionChanged += (_, _) =>
        {
            if (inGameMap is not null)
            {
                inGameMap.DisplayModeOverride = SelectedDisplayMode;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DisplayModePreferencePath)!);
                // A null mode is written as auto; otherwise the mode number is written.
                File.WriteAllText(DisplayModePreferencePath, SelectedDisplayMode?.ToString() ?? "auto");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                inGameStatus.Text = "显示模式已生效，但未能保存。";
            }
        };
        InitializeConfiguration(preferencesPath);
        // An empty path binds each row to the item itself, which for maps and modes is a plain
        // string.
        maps.ItemTemplate = TextTemplate("");
        modes.ItemTemplate = TextTemplate("");
        floors.ItemTemplate = TextTemplate("FloorLabel");
        configFloors.DisplayMemberPath = "";
        configFloors.ItemTemplate = TextTemplate("FloorLabel");
        results.ItemTemplate = TextTemplate("ListLabel");
        var item = new Style(typeof(ListBoxItem));
        item.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7)));
        // The tooltip repeats the full label because the template trims long text with an
        // ellipsis.
        item.Setters.Add(new Setter(ToolTipProperty, new Binding("ListLabel")));
        results.ItemContainerStyle = item;
        // Each picker cascades to the next: a map refills modes, a mode refills floors, and a
        // floor loads the view. The changing flag stops this cascade during programmatic updates.
        maps.SelectionChanged += (_, _) => { if (!changing) PopulateModes(); };
        modes.SelectionChanged += (_, _) => { if (!changing) PopulateFloors(); };
        floors.SelectionChanged += (_, _) => { if (!changing) PendingLoad = ChangeViewAsync(); };
        search.TextChanged += (_, _) =>
        {
            searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!changing)
            {
                ApplyFilter();
            }
        };
        // Selecting in the list centres the map on the point; selecting on the map does not.
        results.SelectionChanged += (_, _) => { if (!changing) ShowPoint(results.SelectedItem as MapCatalogPoint, true); };
        MapSurface.PointSelected += point =>
        {
            // The list selection is set under changing so the list handler doesn't show the point
            // a second time with centring.
            changing = true;
            results.SelectedItem = point;
            changing = false;
            if (showingResults)
            {
                results.ScrollIntoView(point);
            }
            ShowPoint(point, false);
        };
        // Every resize recomputes the sidebar layout and resets the map to its default view.
        SizeChanged += (_, _) =>
        {
            UpdateLayoutForWidth();
            MapSurface.RestoreDefaultView();
        };
        Unloaded += (_, _) =>
        {
            // Bumping both generations makes any load still in flight discard its result.
            generation++;
            detailGeneration++;
            imageRead?.Cancel();
        };
    }

    /// <summary>
    /// Builds a one-TextBlock template in code, binding Text to the given path with a fixed colour
    /// and ellipsis trimming.
    /// </summary>
    private static DataTemplate TextTemplate(string path)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(37, 56, 49)));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        return new DataTemplate { VisualTree = text };
    }

    internal async Task InitializeAsync()
    {
        if (!isAuthorized())
        {
            RevokeAccess();
            return;
        }

        // Takes a ticket and clears all view state first, so a failed or superseded load leaves an
        // empty panel rather than a mix of old and new data.
        long ticket = ++generation;
        imageRead?.Cancel();
        catalog = null;
        CurrentView = null;
        changing = true;
        maps.ItemsSource = modes.ItemsSource = floors.ItemsSource = null;
        changing = false;
        MapSurface.SetImage(null);
        MapSurface.SetPoints([]);
        results.ItemsSource = null;
        FilteredPoints = [];
        categoryGroups.Children.Clear();
        tiles.Clear();
        tileLabels.Clear();
        ShowPoint(null, false);
        empty.Text = "正在加载地图资料…";
        emptyPanel.Visibility = Visibility.Visible;
        status.Text = "正在加载离线资料…";
        try
        {
            // The catalog and icons are read on the thread pool; the UI is touched again only
            // after the ticket and authorization are rechecked.
            var result = await Task.Run(() =>
            {
                var loaded = MapCatalog.Load(directory);
                return (Catalog: loaded, Icons: loaded.LoadIcons(directory));
            });
            if (ticket != generation || !isAuthorized())
            {
                return;
            }

            catalog = result.Catalog;
            icons = result.Icons;
            MapSurface.SetIcons(icons);
            notice.Text = "离线资料 · " + catalog.SnapshotDate + "\n候选点不代表本局已刷新";
            notice.ToolTip = catalog.Notice;
            changing = true;
            // The map picker gets the distinct map names in catalog order. It is filled under
            // changing so nothing cascades before the saved view is checked.
            maps.ItemsSource = catalog.Views.Select(v => v.MapName).Distinct().ToArray();
            maps.SelectedIndex = 0;
            changing = false;

            // A saved view id is restored only if it still exists in this catalog; otherwise the
            // first map, mode and floor are used.
            var saved = preferences.ViewId;
            if (saved is not null && catalog.Views.Any(v => v.Id == saved))
            {
                ChooseView(saved);
            }
            else
            {
                PopulateModes();
            }
            // Awaiting the view load makes this task finish only after the first base image
            // attempt.
            await PendingLoad;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException or NotSupportedException
            or InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        {
            // A superseded load stays silent. The current one reports the error and keeps the
            // exception text as a tooltip.
            if (ticket != generation)
            {
                return;
            }

            status.Text = "地图资料无法加载。请检查地图包后重试。";
            empty.Text = status.Text;
            empty.ToolTip = exception.Message;
        }
    }

    /// <summary>
    /// Fills the modes for the selected map, picks the first and continues to PopulateFloors; each
    /// step resets its child picker to index 0.
    /// </summary>
    private void PopulateModes()
    {
        if (catalog is null)
        {
            return;
        }

        changing = true;
        modes.ItemsSource = catalog.Views.Where(v => v.MapName == (string?)maps.SelectedItem)
            .Select(v => v.Mode).Distinct().ToArray();
        modes.SelectedIndex = 0;
        changing = false;
        PopulateFloors();
    }

    private void PopulateFloors()
    {
        if (catalog is null)
        {
            return;
        }

        changing = true;
        floors.ItemsSource = catalog.Views.Where(v => v.MapName == (string?)maps.SelectedItem
            && v.Mode == (string?)modes.SelectedItem).ToArray();
        floors.SelectedIndex = 0;
        changing = false;
        PendingLoad = ChangeViewAsync();
    }

    private async Task ChangeViewAsync()
    {
        // Takes a new ticket and cancels the previous image read before rebuilding tiles and the
        // filter for the new view, so a stale image never lands on it.
        long ticket = ++generation;
        CurrentView = floors.SelectedItem as MapCatalogView;
        var view = CurrentView;
        MapSurface.SetDefaultView(view);
        imageRead?.Cancel();
        // The old source is disposed right after cancelling, and a new one is created for every
        // view change.
        imageRead?.Dispose();
        imageRead = new CancellationTokenSource();
        var cancellation = imageRead.Token;
        MapSurface.SetImage(null);
        emptyPanel.Visibility = Visibility.Visible;
        empty.Text = "正在加载底图…";
        empty.ToolTip = null;
        MapSurface.SetLabels(view?.Labels ?? []);
        changing = true;
        // The search box is cleared silently because ApplyFilter runs just below anyway.
        search.Text = "";
        changing = false;
        // BuildCategories and BuildConfigurationCategories must run before UpdateTileStates and
        // ApplyFilter, which read the tile dictionaries they fill.
        BuildCategories();
        BuildConfigurationCategories();
        UpdateTileStates();
        ApplyFilter();
        // With no floor selected, the panels are emptied and no image is loaded.
        if (view is null)
        {
            return;
        }

        mapTitle.Text = view.MapName;
        modeTitle.Text = view.Mode;
        // Strips the standard disclaimer sentence, which the notice banner already carries, and
        // hides the status line when nothing remains.
        status.Text = view.Note.Replace("资料记载的候选点，不代表本局已刷新。", "");
        status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // The token is passed to WaitAsync, so a read queued behind the gate is abandoned once
            // a newer view starts. It is checked again after the read so that a cancelled result
            // is dropped.
            var image = await Task.Run(async () =>
            {
                await imageReadGate.WaitAsync(cancellation);
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    var loaded = MapCatalog.LoadImage(directory, view);
                    cancellation.ThrowIfCancellationRequested();
                    return loaded;
                }
                finally
                {
                    imageReadGate.Release();
                }
            }, cancellation);
            if (ticket != generation)
            {
                return;
            }

            MapSurface.SetImage(image);
            // Reapplies the list's selected point now that there is an image to place it on.
            MapSurface.Select(results.SelectedItem as MapCatalogPoint, false);
            emptyPanel.Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
            // With no image, the point list is opened so the data is still reachable.
            if (image is null)
            {
                empty.Text = "这个楼层暂没有可用底图。\n打开左侧点位列表，仍可查看资料。";
                SetResultsVisible(true);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or COMException)
        {
            // Errors from a superseded view are ignored. For the current view, the message points
            // to the reset button, which reloads the view when no image is shown.
            if (ticket != generation)
            {
                return;
            }

            MapSurface.SetImage(null);
            emptyPanel.Visibility = Visibility.Visible;
            empty.Text = "底图加载失败。请通过“恢复默认”重新加载。";
            status.Text = empty.Text;
            status.Visibility = Visibility.Visible;
            empty.ToolTip = exception.Message;
        }
    }

    /// <summary>
    /// Builds the sidebar. Categories are grouped by the group of each category's first point, and
    /// groups follow the fixed orderedGroups list with unknown groups last (key 99). Inside a
    /// group, categories follow the priority list, again with unknown names last.
    /// </summary>
    private void BuildCategories()
    {
        tiles.Clear();
        tileLabels.Clear();
        categoryGroups.Children.Clear();
        if (CurrentView is null)
        {
            return;
        }

        string[] orderedGroups = ["刷红刷卡", "物资点", "出生点", "撤离点", "首领", "行动接取站", "钓鱼点", "其他点位"];
        string[] priority =
        [
            "保险箱", "小保险箱", "服务器", "电脑", "电脑机箱", "武器箱", "大武器箱",
            "弹药箱", "工具柜", "收纳盒", "一件衣服", "军用医疗包"
        ];
        var categories = CurrentView.Points.SelectMany(p => p.FilterCategories
            .Select(c => new { Name = c, Point = p }))
            .GroupBy(p => p.Name)
            .Select(g => new
            {
                Name = g.Key,
                Point = g.First().Point,
                Count = g.Count()
            })
            .ToArray();
        foreach (var group in categories.Select(c =>
            new { c.Point.Group, Category = c }).GroupBy(c => c.Group)
            .OrderBy(g => Array.IndexOf(orderedGroups, g.Key) is < 0 ? 99 : Array.IndexOf(orderedGroups, g.Key))
            .Select(g => new { g.Key, Categories = g.Select(c => c.Category) }))
        {
            // Each group's select-all button adds only that group's categories to the shared set.
            var all = new Button { Content = "全选", Style = (Style)FindResource("MapButton"), Padding = new Thickness(5, 2, 5, 2), FontSize = 13 };
            all.Click += (_, _) =>
            {
                foreach (var category in group.Categories)
                {
                    selectedCategories.Add(category.Name);
                }
                UpdateTileStates();
                ApplyFilter();
            };
            DockPanel.SetDock(all, Dock.Right);
            var top = new DockPanel { Margin = new Thickness(0, 8, 0, 9) };
            top.Children.Add(all);
            var grid = new WrapPanel();
            var groupName = group.Key;
            // The first four groups start expanded. The expanded flag is captured per group, so
            // each title toggles only its own panel.
            var expanded = groupName is "刷红刷卡" or "物资点" or "出生点" or "撤离点";
            grid.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            Button? groupTitle = null;
            groupTitle = new Button
            {
                Content = (expanded ? "▾  " : "▸  ") + group.Key,
                Style = (Style)FindResource("MapButton"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 3, 0, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                FontSize = 15
            };
            groupTitle.Click += (_, _) =>
            {
                expanded = !expanded;
                grid.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                groupTitle.Content = (expanded ? "▾  " : "▸  ") + groupName;
            };
            top.Children.Add(groupTitle);
            foreach (var category in group.Categories.OrderBy(c => Array.IndexOf(priority, c.Name) is < 0 ? 99 : Array.IndexOf(priority, c.Name)))
            {
                var box = new StackPanel { Width = 64, Margin = new Thickness(0, 0, 0, 6) };
                var tile = new ToggleButton
                {
                    Width = 58,
                    Height = 52,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Style = (Style)FindResource("CategoryToggle"),
                    ToolTip = $"{category.Name} · {category.Count} 个候选点",
                    Tag = category.Name
                };
                var artHolder = new Grid();
                // Icon lookup prefers the catalog's category icon and falls back to the first
                // point's own icon.
                if (icons.TryGetValue(catalog?.CategoryIcons.GetValueOrDefault(category.Name) ?? category.Point.Icon, out var icon))
                {
                    artHolder.Children.Add(new Image
                    {
                        Source = icon,
                        Width = 45,
                        Height = 45,
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(2)
                    });
                }
                else
                {
                    // For the fishing group, a fixed glyph replaces the two-character fallback.
                    artHolder.Children.Add(new TextBlock
                    {
                        Text = category.Point.Group == "钓鱼点" ? "鱼" : category.Name[..Math.Min(2, category.Name.Length)],
                        FontSize = 18,
                        Foreground = Muted,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }
                // The badge shows how many points carry this category; a point with several
                // categories counts once in each.
                var countBadge = new TextBlock
                {
                    Text = category.Count.ToString(),
                    FontSize = 13,
                    Foreground = Muted,
                    Background = new SolidColorBrush(Color.FromArgb(210, 15, 29, 29)),
                    Padding = new Thickness(3, 0, 2, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                artHolder.Children.Add(countBadge);
                tile.Content = artHolder;
                tile.Click += (_, _) => ToggleCategory(category.Name);
                var label = new TextBlock
                {
                    Text = category.Name,
                    FontSize = 13,
                    Foreground = Muted,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Width = 58,
                    Height = 40,
                    Margin = new Thickness(0, 4, 6, 0),
                    ToolTip = category.Name
                };
                box.Children.Add(tile);
                box.Children.Add(label);
                grid.Children.Add(box);
                // Names are unique here because they come from GroupBy, so the indexer never
                // replaces a tile.
                tiles[category.Name] = tile;
                tileLabels[category.Name] = label;
            }

            categoryGroups.Children.Add(top);
            categoryGroups.Children.Add(grid);
            categoryGroups.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(223, 231, 225)), Margin = new Thickness(0, 2, 0, 5) });
        }
        // Rebuilding returns the sidebar to the category view.
        SetResultsVisible(false);
    }

    private void SelectDefaultCategories()
    {
        // The default is an empty selection.
        selectedCategories.Clear();
        UpdateTileStates();
    }

    internal void ToggleCategory(string category)
    {
        // Names with no sidebar tile in the current view are ignored, so overlay toggles for
        // categories absent from this view do nothing.
        if (!tiles.ContainsKey(category))
        {
            return;
        }

        // Add returns false when the name was already present, and only then does Remove run, so
        // this one line flips membership.
        _ = !selectedCategories.Add(category) && selectedCategories.Remove(category);
        UpdateTileStates();
        ApplyFilter();
    }

    private void UpdateTileStates()
    {
        foreach (var pair in tiles)
        {
            // Selected tiles get the accent colour on their caption.
            var chosen = selectedCategories.Contains(pair.Key);
            pair.Value.IsChecked = chosen;
            tileLabels[pair.Key].Foreground = chosen ? Accent : Muted;
        }
        selectionSummary.Text = $"已选 {selectedCategories.Count} 类";
        UpdateConfigurationTiles();
    }

    private void ApplyFilter()
    {
        // Search filtering is left to MapCatalog.Filter, called with no category argument.
        // Category filtering is done here, keeping a point when any of its categories is selected.
        FilteredPoints = CurrentView is null ? [] : [.. MapCatalog.Filter(CurrentView, null, search.Text)
            .Where(p => p.FilterCategories.Any(selectedCategories.Contains))];
        // With exactly one category selected, its catalog icon is passed as an override for every
        // marker; otherwise the override is cleared.
        MapSurface.SetIconOverride(selectedCategories.Count == 1
            ? catalog?.CategoryIcons.GetValueOrDefault(selectedCategories.First())
            : null);
        changing = true;
        results.ItemsSource = FilteredPoints;
        changing = false;
        MapSurface.SetPoints(FilteredPoints);
        // Any open detail is closed because the selected point may have been filtered out.
        ShowPoint(null, false);
        // Placed points have a map position. For example, 10 results with 7 placed reads as 10
        // candidates, 3 without a map position.
        var placed = FilteredPoints.Count(p => p.IsPlaced);
        count.Text = $"{FilteredPoints.Count} 个候选点" + (placed < FilteredPoints.Count
            ? $" · {FilteredPoints.Count - placed} 个暂无地图位置" : "");
        resultCount.Text = count.Text + (FilteredPoints.Count == 0 ? "\n没有符合条件的点位" : "");
        activeFilter.Text = selectedCategories.Count == 1
            ? selectedCategories.First()
            : selectedCategories.Count == 0 ? "点选左侧图标，显示候选点"
            : $"已选择 {selectedCategories.Count} 类点位";
        configSelection.Text = $"{CurrentView?.MapName} · {CurrentView?.Mode}　/　CPU　/　{selectedCategories.Count} 类物资点";
        if (search.Text.Length > 0)
        {
            activeFilter.Text += " · 搜索结果";
        }

        // A non-empty Kind on any result switches the status line to the approximate-position
        // note.
        var approximate = FilteredPoints.Any(p => p.Kind.Length > 0);
        if (approximate)
        {
            // 这是公开候选资料的置信度，不是“本局已刷新”。
            status.Text = "公开候选资料未区分全部难度；~ 为参考位置。暂无位置可在列表查看。";
            status.Visibility = Visibility.Visible;
            // When none of the results can be drawn, the list is opened so they are still visible.
            if (placed == 0 && FilteredPoints.Count > 0)
            {
                SetResultsVisible(true);
            }
        }
        else
        {
            status.Text = CurrentView?.Note.Replace("资料记载的候选点，不代表本局已刷新。", "") ?? "";
            status.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        // Every filter change is saved and pushed to the overlay.
        SaveConfiguration();
        RefreshInGameMap();
    }

    /// <summary>
    /// Whether the user has turned recognition on. The sessions below are created lazily and are
    /// kept across a stop.
    /// </summary>
    private bool inGameEnabled;
    /// <summary>
    /// The view id the overlay was last started with; cleared to force a restart.
    /// </summary>
    private string? inGameViewId;
    private InGameMapSession? inGameMap;
    private MinimapSession? minimap;

    internal MinimapSession? MinimapSession => minimap;

    private void InGameMap_Click(object sender, RoutedEventArgs e)
    {
        if (!isAuthorized())
        {
            RevokeAccess();
            return;
        }

        inGameEnabled = !inGameEnabled;
        // Clearing the id makes the next refresh call StartAsync instead of UpdatePoints.
        inGameViewId = null;
        startCaption.Text = inGameEnabled ? "关闭识别" : "开启识别";
        inGameButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            inGameEnabled ? "#E5F0E9" : "#247653"));
        inGameButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            inGameEnabled ? "#247653" : "#FFFFFF"));
        startGlyph.Stroke = inGameButton.Foreground;
        if (!inGameEnabled)
        {
            // Turning off stops both sessions but keeps them, so re-enabling reuses them and their
            // event wiring.
            inGameMap?.Stop(false);
            minimap?.Stop(false);
            inGameStatus.Text = "已关闭";
            return;
        }

        // A hidden overlay is shown again when recognition is turned on.
        if (inGameMap?.Hidden == true)
        {
            inGameMap.ToggleHidden();
        }

        // Events are wired once per session object. StopInGameMap disposes that object, so a later
        // enable wires a fresh one.
        if (inGameMap is null)
        {
            inGameMap = new InGameMapSession(findGameTarget, isAuthorized: isAuthorized);
            // Hiding the overlay also hides the minimap.
            inGameMap.HiddenChanged += hidden =>
            {
                if (minimap is not null)
                {
                    minimap.Hidden = hidden;
                }
            };
            inGameMap.StatusChanged += message => inGameStatus.Text = message;
            // Views chosen by hand in the overlay turn automatic floor off; automatic ones keep it
            // on.
            inGameMap.ViewSelected += ChooseManualView;
            inGameMap.AutomaticViewSelected += ChooseView;
            inGameMap.CategoryToggled += ToggleCategory;
            inGameMap.GroupDeselected += names =>
            {
                selectedCategories.ExceptWith(names);
                UpdateTileStates(); ApplyFilter();
            };
            inGameMap.GroupSelected += names =>
            {
                foreach (var name in names) selectedCategories.Add(name);
                UpdateTileStates(); ApplyFilter();
            };
        }

        RefreshInGameMap();
    }

    private void RefreshInGameMap()
    {
        // Losing authorization disposes both sessions.
        if (!isAuthorized())
        {
            StopInGameMap();
            return;
        }

        if (!inGameEnabled || inGameMap is null || catalog is null || CurrentView is null) return;
        inGameMap.ConfigureAppearance(
            configNames.IsChecked == true,
            configCluster.IsChecked == true,
            configMarkerSize.Value,
            configOpacity.Value / 100d,
            configPosition.SelectedIndex == 0);
        inGameMap.SidebarEnabled = inGameSidebarSwitch.IsChecked == true;
        inGameMap.DisplayModeOverride = SelectedDisplayMode;
        inGameMap.AutomaticFloor = preferences.AutomaticFloor;
        // A new view restarts the overlay with StartAsync; the same view only gets updated points.
        if (inGameViewId != CurrentView.Id)
        {
            inGameViewId = CurrentView.Id;
            PendingOverlayLoad = inGameMap.StartAsync(directory, CurrentView, catalog, selectedCategories, FilteredPoints, icons);
        }
        else
        {
            inGameMap.UpdatePoints(catalog, CurrentView, selectedCategories, FilteredPoints);
        }

        // The minimap is refreshed last, after the overlay flags are set.
        RefreshMinimap();
    }

    private void RefreshMinimap()
    {
        // The minimap runs only while recognition and the minimap switch are both on; otherwise it
        // is stopped but kept.
        if (!inGameEnabled
            || !isAuthorized()
            || configMinimap.IsChecked != true
            || CurrentView is null)
        {
            minimap?.Stop(false);
            minimapStatus.Text = "小地图点位未开启";
            return;
        }

        if (minimap is null)
        {
            minimap = new MinimapSession(isAuthorized, findGameTarget);
            minimap.StatusChanged += message => minimapStatus.Text = message;
            minimap.AutomaticViewSelected += ChooseView;
        }

        if (catalog is not null)
        {
            minimap.ConfigureAutomaticFloor(
                directory,
                catalog,
                CurrentView,
                preferences.AutomaticFloor);
        }

        // Mirrors the overlay's hidden state, which HiddenChanged also keeps in step.
        minimap.Hidden = inGameMap?.Hidden == true;
        minimap.ConfigureOpacity(configOpacity.Value / 100d);
        // Restarts only for a new view, as the overlay does.
        if (minimap.ActiveViewId != CurrentView.Id)
        {
            PendingMinimapLoad = minimap.StartAsync(
                directory,
                CurrentView,
                FilteredPoints,
                catalog is null ? null : MapTrackingEngine.BuildingRegion(catalog, CurrentView));
        }
        else
        {
            minimap.UpdatePoints(FilteredPoints);
        }
    }

    /// <summary>
    /// Disposes and drops both sessions so nothing keeps running; the next enable builds new ones.
    /// </summary>
    internal void StopInGameMap()
    {
        inGameEnabled = false;
        inGameMap?.Dispose();
        inGameMap = null;
        minimap?.Dispose();
        minimap = null;
    }

    internal void RevokeAccess()
    {
        StopInGameMap();
        // Both generations move so that every load in flight discards its result.
        generation++;
        detailGeneration++;
        imageRead?.Cancel();
        // Iterates a copy because closing a window raises Closed, which removes it from
        // photoWindows.
        foreach (var window in photoWindows.ToArray())
        {
            window.Close();
        }

        // 注销后不再保留可绘制的离线公开地图资料。
        catalog = null;
        CurrentView = null;
        FilteredPoints = [];
        icons.Clear();
        MapSurface.SetImage(null);
        MapSurface.SetPoints([]);
        Visibility = Visibility.Collapsed;
    }

    /// <summary>True selects local recognition and rendering options; false selects offline map data.</summary>
    internal void SelectMapTab(bool configuration)
    {
        recognitionConfig.Visibility = configuration ? Visibility.Visible : Visibility.Collapsed;
        workspace.Visibility = configuration ? Visibility.Collapsed : Visibility.Visible;
        // Both tab buttons share the same text colour; only the background and border mark the
        // active one.
        recognitionTab.Foreground = dataTab.Foreground = new SolidColorBrush(Color.FromRgb(37, 56, 49));
        var active = new SolidColorBrush(Color.FromRgb(229, 240, 233));
        var border = new SolidColorBrush(Color.FromRgb(36, 118, 83));
        recognitionTab.Background = configuration ? active : Brushes.Transparent;
        dataTab.Background = configuration ? Brushes.Transparent : active;
        recognitionTab.BorderBrush = configuration ? border : Brushes.Transparent;
        dataTab.BorderBrush = configuration ? Brushes.Transparent : border;
    }

    private void RecognitionTab_Click(object sender, RoutedEventArgs e) => SelectMapTab(true);

    private void DataTab_Click(object sender, RoutedEventArgs e) => SelectMapTab(false);

    private void InGameSidebar_Click(object sender, RoutedEventArgs e)
    {
        // ConfigurationChanged saves the JSON preferences first; the single-value file below is
        // then written on its own.
        ConfigurationChanged();
        if (inGameMap is not null)
        {
            inGameMap.SidebarEnabled = inGameSidebarSwitch.IsChecked == true;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SidebarPreferencePath)!);
            File.WriteAllText(SidebarPreferencePath, inGameSidebarSwitch.IsChecked == true ? "on" : "off");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            inGameStatus.Text = "筛选栏设置已生效，但未能保存。";
        }
    }

    /// <summary>
    /// Single-value files kept beside the JSON preferences; their paths are resolved on every
    /// access.
    /// </summary>
    private static string SidebarPreferencePath =>
        Path.Combine(BrineVel.Platform.Windows.ClientRuntimeProfile.Resolve().LocalRoot, "settings", "map-sidebar.txt");
    private static string DisplayModePreferencePath =>
        Path.Combine(BrineVel.Platform.Windows.ClientRuntimeProfile.Resolve().LocalRoot, "settings", "map-display-mode.txt");
    /// <summary>
    /// Indices 1 to 3 map to modes 0 to 2; index 0 or no selection gives null, meaning automatic.
    /// </summary>
    private int? SelectedDisplayMode => inGameDisplayMode.SelectedIndex is >= 1 and <= 3
        ? inGameDisplayMode.SelectedIndex - 1 : null;

    /// <summary>
    /// Turns HTML fragments into plain text: br tags of any case become newlines, other tags are
    /// removed, and entities are then decoded. For example, a&lt;br/&gt;b &amp;amp;
    /// &lt;b&gt;c&lt;/b&gt; becomes a, a newline, then b &amp; c. Decoding last keeps encoded angle
    /// brackets as literal text.
    /// </summary>
    private static string Plain(string value) => WebUtility.HtmlDecode(Regex.Replace(
        Regex.Replace(value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "</?[a-zA-Z][^>]*>", ""));

    private void ShowPoint(MapCatalogPoint? point, bool center)
    {
        // Each call takes a new detail ticket, so a photo still loading for an earlier point is
        // dropped.
        long ticket = ++detailGeneration;
        detailPhoto.Source = null;
        photoButton.Visibility = Visibility.Collapsed;
        photoCaption.Text = "";
        PendingDetailLoad = Task.CompletedTask;
        // The map selection is updated even for null, which clears it.
        MapSurface.Select(point, center);
        if (point is null)
        {
            detailPanel.Visibility = Visibility.Collapsed;
            detail.Text = "";
            detailTitle.Text = "";
            detailIcon.Source = null;
            return;
        }

        detailPanel.Visibility = Visibility.Visible;
        detailTitle.Text = point.Name;
        detailIcon.Source = icons.GetValueOrDefault(point.Icon);
        // The area comes from 大区域, then 自定义区域, then a fixed fallback.
        var area = point.Fields.GetValueOrDefault("大区域")
            ?? point.Fields.GetValueOrDefault("自定义区域")
            ?? "资料未注明";
        var parts = new List<string>();
        // Fields are read in this fixed order. Values equal to the area are skipped so it isn't
        // shown twice, and keys ending in 条件 keep their name as a prefix.
        foreach (var key in new[] { "description", "content", "tips", "自定义区域", "出现地点", "出现条件",
            "拾取条件", "撤离条件", "备注", "label", "activeRegion", "typeName" })
        {
            if (point.Fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                && value != area)
            {
                parts.Add((key.EndsWith("条件") ? key + "：" : "") + Plain(value));
            }
        }

        // The k1/v1 and k2/v2 pairs are shown as key and value when both halves exist.
        foreach (var number in new[] { "1", "2" })
        {
            if (point.Fields.TryGetValue("k" + number, out var key)
                && point.Fields.TryGetValue("v" + number, out var value))
            {
                parts.Add(Plain(key) + "：" + Plain(value));
            }
        }

        if (parts.Count == 0)
        {
            // With nothing to show, the point name is used, unless it just repeats the category.
            parts.Add(point.Name == point.Category ? "暂无补充说明" : point.Name);
        }

        // Distinct drops repeated lines, for example the same text under description and content.
        detail.Text = $"类别：{point.Category}\n\n区域：{Plain(area)}\n\n说明：{string.Join("\n", parts.Distinct())}";
        photoCaption.Text = "暂无对应现场图";
        if (point.DetailImage is not null)
        {
            photoCaption.Text = "正在加载现场图…";
            PendingDetailLoad = LoadPhotoAsync(point, ticket);
        }
    }

    private async Task LoadPhotoAsync(MapCatalogPoint point, long ticket)
    {
        try
        {
            // The read waits on detailReadGate and rechecks the ticket inside the gate, so reads
            // queued for points no longer shown skip the disk entirely. Interlocked.Read is used
            // because this runs on the thread pool while the UI thread writes the field.
            var photo = await Task.Run(async () =>
            {
                await detailReadGate.WaitAsync();
                try
                {
                    return ticket != Interlocked.Read(ref detailGeneration)
                        ? null
                        : MapCatalog.LoadDetailImage(directory, point);
                }
                finally
                {
                    detailReadGate.Release();
                }
            });
            // Checked again on the UI thread, since the selection may have changed during the
            // read.
            if (ticket != detailGeneration)
            {
                return;
            }

            detailPhoto.Source = photo;
            photoButton.Visibility = photo is null ? Visibility.Collapsed : Visibility.Visible;
            photoCaption.Text = photo is null ? "暂无对应现场图" : "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or COMException)
        {
            if (ticket == detailGeneration)
            {
                photoCaption.Text = "现场图片无法加载，请检查地图资料包。";
            }
        }
    }

    private void Photo_Click(object sender, RoutedEventArgs e)
    {
        // Opening a viewer also requires current authorization.
        if (!isAuthorized())
        {
            RevokeAccess();
            return;
        }

        if (detailPhoto.Source is not BitmapSource photo)
        {
            return;
        }

        // Owner is set only when the host window is visible, giving CenterOwner something to
        // centre on.
        var viewer = new Window
        {
            Title = detailTitle.Text + " · 来源现场图",
            Width = 1100,
            Height = 760,
            MinWidth = 600,
            MinHeight = 400,
            Background = new SolidColorBrush(Color.FromRgb(251, 252, 251)),
            Owner = Window.GetWindow(this) is { IsVisible: true } owner ? owner : null,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Image
            {
                Source = photo,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(12)
            }
        };
        // Tracked so RevokeAccess can close every open viewer.
        photoWindows.Add(viewer);
        viewer.Closed += (_, _) => photoWindows.Remove(viewer);
        viewer.Show();
    }

    private void UpdateLayoutForWidth()
    {
        // Below 900 px wide, the sidebar and detail panel use narrower widths. Collapsing the
        // sidebar moves the overlays and the map's reserved area to the left edge.
        var sidebarWidth = ActualWidth < 900 ? 264 : 312;
        filterPanel.Width = sidebarWidth;
        filterPanel.Visibility = sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
        var left = sidebarCollapsed ? 0 : sidebarWidth;
        collapseButton.Margin = new Thickness(left, 20, 0, 0);
        collapseButton.Content = sidebarCollapsed ? "›" : "‹";
        collapseButton.ToolTip = sidebarCollapsed ? "展开筛选栏" : "收起筛选栏";
        mapBadge.Margin = new Thickness(left + 46, 22, 20, 0);
        mapHint.Margin = new Thickness(left + 20, 0, 70, 22);
        MapSurface.SetReservedLeft(left);
        emptyPanel.Margin = new Thickness(left + 20, 20, 20, 20);
        // The detail height never drops below 100, even in a very short control.
        detailPanel.MaxHeight = Math.Max(100, ActualHeight - 100);
        detailPanel.Width = ActualWidth < 900 ? 290 : 340;
    }

    private void SetResultsVisible(bool visible)
    {
        showingResults = visible;
        resultPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        categoryScroll.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        listButton.Content = visible ? "返回分类" : "点位列表";
    }

    private void SwitchMap_Click(object sender, RoutedEventArgs e) =>
        mapChooser.Visibility = mapChooser.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;

    private void List_Click(object sender, RoutedEventArgs e) =>
        SetResultsVisible(!showingResults);

    private void Collapse_Click(object sender, RoutedEventArgs e) => ToggleSidebar();

    internal void ToggleSidebar()
    {
        sidebarCollapsed = !sidebarCollapsed;
        UpdateLayoutForWidth();
    }

    internal void CloseDetails()
    {
        changing = true;
        results.SelectedItem = null;
        changing = false;
        ShowPoint(null, false);
    }

    private void CloseDetail_Click(object sender, RoutedEventArgs e) => CloseDetails();

    /// <summary>
    /// Zooms by a factor of 1.4 around the centre of the visible map, right of the reserved
    /// sidebar. For example, width 1000 with 312 reserved gives x = 656, midway between 312 and
    /// 1000.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) =>
        MapSurface.Zoom(1.4, new Point((MapSurface.ActualWidth + MapSurface.ReservedLeft) / 2, MapSurface.ActualHeight / 2));

    /// <summary>
    /// The inverse factor, about 0.714, undoes one zoom-in step.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) =>
        MapSurface.Zoom(1.0 / 1.4, new Point((MapSurface.ActualWidth + MapSurface.ReservedLeft) / 2, MapSurface.ActualHeight / 2));

    private void Fit_Click(object sender, RoutedEventArgs e) => MapSurface.Fit();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        selectedCategories.UnionWith(tiles.Keys);
        UpdateTileStates();
        ApplyFilter();
    }

    private void ClearSelection_Click(object sender, RoutedEventArgs e)
    {
        selectedCategories.Clear();
        UpdateTileStates();
        ApplyFilter();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Without a catalog, reset is a full reload.
        if (catalog is null)
        {
            PendingLoad = InitializeAsync();
            return;
        }

        changing = true;
        search.Text = "";
        changing = false;
        // Clears the selection; ApplyFilter then refreshes the results with it empty.
        SelectDefaultCategories();
        ApplyFilter();
        SetResultsVisible(false);
        MapSurface.RestoreDefaultView();
        // Reloads the base image only when the view has one but the surface is empty, as after a
        // failed load.
        if (!MapSurface.HasImage && CurrentView?.Image is not null)
        {
            PendingLoad = ChangeViewAsync();
        }
    }

    internal void ChooseView(string id)
    {
        // Single throws when the id is missing or repeated, and the catalog must already be
        // loaded. InitializeAsync checks that the id exists before calling.
        var view = catalog!.Views.Single(v => v.Id == id);
        changing = true;
        // All three pickers are set under changing, with finally resetting it even on failure, so
        // only the single ChangeViewAsync below loads the view.
        try
        {
            maps.SelectedItem = view.MapName;
            modes.ItemsSource = catalog.Views.Where(v => v.MapName == view.MapName)
                .Select(v => v.Mode).Distinct().ToArray();
            modes.SelectedItem = view.Mode;
            floors.ItemsSource = catalog.Views.Where(v => v.MapName == view.MapName && v.Mode == view.Mode).ToArray();
            floors.SelectedItem = view;
        }
        finally { changing = false; }
        PendingLoad = ChangeViewAsync();
    }

    internal void SetFilter(string category, string query)
    {
        selectedCategories.Clear();
        // The value 全部类别 selects every category of the current view; a name without a tile leaves
        // the selection empty.
        if (category == "全部类别")
        {
            selectedCategories.UnionWith(tiles.Keys);
        }
        else if (tiles.ContainsKey(category))
        {
            selectedCategories.Add(category);
        }
        changing = true;
        search.Text = query;
        changing = false;
        UpdateTileStates();
        ApplyFilter();
    }

    internal void ChoosePoint(MapCatalogPoint point)
    {
        // The list is updated silently, and ShowPoint is called directly with centring.
        changing = true;
        results.SelectedItem = point;
        changing = false;
        ShowPoint(point, true);
    }
}
