/*
 * Shows one detail window in one of three modes, each picked by its constructor: an item's price
 * history, the nominal value of an ammo pack's candidate materials, or a manufacturing station's
 * recipes ranked by market net. In item mode, the range buttons drive SelectRange. SelectRange
 * either reads local HistoricalPrices at once or hands off to ReadRangeAsync, which loads history
 * from the injected reader. The slider then picks a point for UpdatePoint to describe.
 * UpdateCurrentPrices and RefreshCurrentQuoteValidity push newer quotes into whichever mode is
 * open. InvalidateAccountData sets a one-way _invalidated latch that every later entry point
 * checks before touching the UI.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BrineVel.Economy;

namespace BrineVel.App;

internal sealed class EconomyDetailWindow : Window
{
    /// <summary>
    /// Only the item constructor sets this. In pack and station mode it stays null, so SelectRange
    /// and ReadRangeAsync return at once.
    /// </summary>
    private readonly EconomyItem _item;
    /// <summary>
    /// Can be null. It is replaced by UpdateCurrentPrices and cleared by InvalidateAccountData, so
    /// readers must use null-conditional access.
    /// </summary>
    private HistoricalPrices _prices;
    /// <summary>
    /// Station mode only. It is one of the two inputs the recipe calculator needs, together with
    /// _prices.
    /// </summary>
    private EconomyCatalog _manufactureMarket;
    /// <summary>
    /// Holds the station constructor's local build function, so that a price refresh can rebuild
    /// the recipe rows. It is null in the other modes and after invalidation.
    /// </summary>
    private Action _refreshManufacture;
    /// <summary>
    /// One-way latch. Once InvalidateAccountData sets it, it is never cleared.
    /// </summary>
    private bool _invalidated;
    /// <summary>
    /// _summary starts collapsed, and only ReadRangeAsync makes it visible. The text that
    /// SelectRange writes to it on the local path stays hidden.
    /// </summary>
    private readonly TextBlock _window = EconomyVisuals.Label("", true), _summary = new() { Visibility = Visibility.Collapsed };
    private readonly PriceSparkline _chart = new() { Height = 280, ShowAxes = true };
    private readonly TextBlock _point = EconomyVisuals.Label(""), _pointCaption = EconomyVisuals.Label("");
    private readonly Slider _slider = new() { Minimum = 0, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly Grid _scrub = new() { Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Four stat cells in the same order as the labels built in the constructor: current price,
    /// range change, range high, range low.
    /// </summary>
    private readonly TextBlock[] _stats = [.. Enumerable.Range(0, 4).Select(_ => new TextBlock { FontSize = 19, FontWeight = FontWeights.SemiBold, Foreground = EconomyVisuals.Text })];
    /// <summary>
    /// Keyed by range length in hours, so SelectRange can highlight the button that matches the
    /// chosen range.
    /// </summary>
    private readonly Dictionary<int, Button> _ranges = [];
    /// <summary>
    /// Quotes currently on the chart. The slider value is an index into this array.
    /// </summary>
    private HistoricalQuote[] _points = [];
    /// <summary>
    /// Optional async history source. It takes the span, an optional pinned end time and a
    /// cancellation token. When it is null, history comes from _prices instead.
    /// </summary>
    private readonly Func<TimeSpan, DateTimeOffset?, CancellationToken, Task<PriceHistoryRead>> _historyReader;
    private readonly string _historySourceLabel;
    private CancellationTokenSource _historyCancellation;
    /// <summary>
    /// Bumped for each read, on close and on invalidation. A read applies its result only if the
    /// value it captured still matches.
    /// </summary>
    private long _historyGeneration;
    /// <summary>
    /// Pinned from the first successful read and passed to every later read, so switching ranges
    /// keeps the same end time.
    /// </summary>
    private DateTimeOffset? _historyEnd;
    /// <summary>
    /// Kept so UpdatePoint can add per-point revision and batch detail. It is null on the local
    /// path and while a read is pending.
    /// </summary>
    private PriceHistoryRead _historyRead;

    /// <summary>
    /// Item mode: builds the header, stats, chart, slider and source panels, then loads the default
    /// 24-hour range.
    /// </summary>
    public EconomyDetailWindow(EconomyItem item, HistoricalPrices prices, string calculation, string sourceMode = null, Func<bool> favorite = null, Action toggleFavorite = null, Func<TimeSpan, DateTimeOffset?, CancellationToken, Task<PriceHistoryRead>> historyReader = null, string historySourceLabel = null)
    {
        _item = item;
        _prices = prices;
        _historyReader = historyReader;
        _historySourceLabel = historySourceLabel;
        InitializeWindow(item.Name);
        Closed += (_, _) =>
        {
            // Wraparound is harmless because the counter is only compared for equality. Bumping it
            // makes any read still in flight discard its result.
            unchecked { _historyGeneration++; }
            _historyCancellation?.Cancel();
            _historyCancellation?.Dispose();
            _historyCancellation = null;
        };
        StackPanel content = new() { Margin = new Thickness(20) };
        content.Children.Add(Heading(item.Name, $"{EconomyVisuals.CategoryName(EconomyItemPresentation.Category(item))} · 哈夫币／{item.Unit}", item.Category, item));
        if (sourceMode is not null)
        {
            TextBlock checkedData = EconomyVisuals.Label(sourceMode);
            checkedData.Foreground = EconomyVisuals.Warning;
            checkedData.Margin = new Thickness(0, 0, 0, 14);
            content.Children.Add(checkedData);
        }
        WrapPanel range = new() { Margin = new Thickness(0, 0, 0, 14) };
        foreach ((int hours, string caption) in new[] { (24, "24h"), (72, "72h"), (168, "7天"), (720, "30天") })
        {
            Button button = new() { Content = caption, Margin = new Thickness(0, 0, 4, 0), Style = (Style)FindResource("EconomyButton"), Padding = new Thickness(13, 6, 13, 6) };
            button.Click += (_, _) => SelectRange(hours);
            _ranges.Add(hours, button);
            range.Children.Add(button);
        }
        // With only a current snapshot and no reader, there is no history to choose between, so
        // the range buttons are hidden.
        if (prices?.IsCurrentSnapshot == true && historyReader is null)
            range.Visibility = Visibility.Collapsed;

        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(range);
        // The label is read back through favorite after each toggle, so it shows the stored state
        // rather than assuming a flip.
        Button star = new() { Content = favorite?.Invoke() == true ? "★ 已收藏" : "☆ 收藏物资", Style = (Style)FindResource("EconomyButton"), IsEnabled = toggleFavorite is not null, VerticalAlignment = VerticalAlignment.Top, ToolTip = "本地收藏" };
        star.Click += (_, _) =>
        {
            if (_invalidated) return;
            toggleFavorite?.Invoke();
            star.Content = favorite?.Invoke() == true ? "★ 已收藏" : "☆ 收藏物资";
        };
        Grid.SetColumn(star, 1);
        header.Children.Add(star);
        content.Children.Add(header);
        UniformGrid stats = new() { Columns = 4, Margin = new Thickness(0, 13, 0, 18) };
        string[] labels = ["当前单价", "区间涨跌", "区间最高", "区间最低"];
        for (int i = 0; i < 4; i++)
        {
            StackPanel column = new();
            TextBlock label = EconomyVisuals.Label(labels[i]);
            label.Margin = new Thickness(0, 0, 0, 6);
            column.Children.Add(label);
            column.Children.Add(_stats[i]);
            stats.Children.Add(column);
        }
        content.Children.Add(new Border { BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(0, 1, 0, 0), Child = stats });
        content.Children.Add(_chart);
        // Three columns: a fixed caption, the slider taking the remaining width, and the selected
        // point's time and price.
        _scrub.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _scrub.ColumnDefinitions.Add(new ColumnDefinition());
        _scrub.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock pointLabel = EconomyVisuals.Label("查看时点");
        pointLabel.VerticalAlignment = VerticalAlignment.Center;
        pointLabel.Margin = new Thickness(0, 0, 10, 0);
        _scrub.Children.Add(pointLabel);
        Grid.SetColumn(_slider, 1);
        _scrub.Children.Add(_slider);
        _pointCaption.Margin = new Thickness(10, 0, 0, 0);
        _pointCaption.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_pointCaption, 2);
        _scrub.Children.Add(_pointCaption);
        content.Children.Add(_scrub);
        WrapPanel units = new() { Margin = new Thickness(0, 13, 0, 0) };
        TextBlock unit = EconomyVisuals.Label($"计价单位  哈夫币／{item.Unit}");
        unit.Margin = new Thickness(0, 0, 18, 0);
        units.Children.Add(unit);
        units.Children.Add(EconomyVisuals.Label("采样  实际报价点"));
        content.Children.Add(new Border { BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(0, 1, 0, 0), Child = units });
        StackPanel quoteSource = new();
        quoteSource.Children.Add(_window);
        _point.Margin = new Thickness(0, 8, 0, 0);
        quoteSource.Children.Add(_point);
        // The collapsible source panel holds both the window description and the selected point's
        // full detail.
        content.Children.Add(new Expander { Header = "报价来源与批次", Content = quoteSource, Foreground = EconomyVisuals.Muted, FontSize = 14, Margin = new Thickness(0, 12, 0, 0) });
        if (calculation is not null)
            content.Children.Add(new Expander { Header = "计算明细", Content = new TextBlock { Text = calculation, TextWrapping = TextWrapping.Wrap, Foreground = EconomyVisuals.Text, Margin = new Thickness(0, 12, 0, 12) }, Foreground = EconomyVisuals.Muted, FontSize = 14, Margin = new Thickness(0, 12, 0, 0) });
        content.Children.Add(_summary);
        content.Children.Add(Footer());
        Content = new Border { Background = EconomyVisuals.Panel, Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, BorderBrush = EconomyVisuals.Brush("#DFE7E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        // Setting Value inside SelectRange raises this and redraws the point. SelectRange still
        // calls UpdatePoint itself, because ValueChanged does not fire when the value is
        // unchanged.
        _slider.ValueChanged += (_, _) => UpdatePoint();
        SelectRange(24);
    }

    /// <summary>A material presents candidates in the source order; it is never ranked as a determination.</summary>
    public EconomyDetailWindow(AmmoPack pack, EconomyCatalog catalog, HistoricalPrices prices, string sourceMode)
    {
        // Pack mode leaves _item null, so the range and history methods do nothing here. The table
        // is built once, from the prices passed in.
        _prices = prices;
        InitializeWindow(pack.Name);
        StackPanel content = new() { Margin = new Thickness(20) };
        content.Children.Add(Heading(pack.Name, "原始候选 · 名义价值", "材料"));
        if (sourceMode is not null)
        {
            TextBlock checkedData = EconomyVisuals.Label(sourceMode);
            checkedData.Foreground = EconomyVisuals.Warning;
            checkedData.Margin = new Thickness(0, 0, 0, 12);
            content.Children.Add(checkedData);
        }
        TextBlock rule = EconomyVisuals.Label("原始选项顺序 · 规则待核验时不排名 · 未扣包成本及出售费用");
        rule.Margin = new Thickness(0, 0, 0, 14);
        content.Children.Add(rule);
        Grid grid = new();
        // A star-sized name column, then fixed widths for quantity, unit price and nominal value.
        foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(75), new GridLength(120), new GridLength(145) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        // Row 0 is the header row. Option rows follow from index 1 in the pack's own order, with
        // no ranking applied.
        AddPackRow(grid, 0, ["候选物资", "数量", "历史单价", "名义选择价值"], heading: true);
        for (int i = 0; i < pack.Options.Length; i++)
        {
            PackOption option = pack.Options[i];
            // Every option's ItemId must exist in the catalog, or First throws
            // InvalidOperationException.
            EconomyItem material = catalog.Items.First(item => item.Id == option.ItemId);
            HistoricalQuote latest = prices?.Latest(material.Id);
            // Nominal value is the latest sale price times the quantity, for example 1,200 × 3 =
            // 3,600. With no quote, both price cells show placeholders.
            AddPackRow(grid, i + 1, [
                material.Name,
                option.Quantity.ToString(),
                latest is null ? "暂无报价" : EconomyShell.Money(latest.SalePrice),
                latest is null ? "—" : EconomyShell.Money(latest.SalePrice * option.Quantity)
            ]);
        }
        content.Children.Add(new Border { Child = grid, BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) });
        TextBlock note = EconomyVisuals.Label($"{pack.Region} · {pack.Season} · {pack.Version} · {pack.Options.Length} 个实际候选");
        note.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(note);
        content.Children.Add(Footer());
        Content = new Border { Background = EconomyVisuals.Panel, Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
    }

    /// <summary>
    /// Must run before any FindResource call, because it merges the dictionary that holds the
    /// EconomyButton style. Each constructor calls it first for that reason.
    /// </summary>
    private void InitializeWindow(string title)
    {
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/BrineVel.App;component/EconomyVisuals.xaml", UriKind.Relative) });
        Title = title; Width = 880; Height = 660; MinWidth = 520; MinHeight = 400; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize;
        UseLayoutRounding = true;
        // Caption height 0 removes the system drag area. Moving the window is therefore handled by
        // the heading row's mouse handler.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(10),
            UseAeroCaptionButtons = false
        });
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei"); Background = EconomyVisuals.Panel; Foreground = EconomyVisuals.Text;
        // Preview events tunnel, so Escape closes the window even when a focused child would
        // otherwise handle the key.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }

    /// <summary>
    /// Station mode: lists each recipe with its durations, materials and market estimate. The
    /// estimate part is rebuilt whenever prices change.
    /// </summary>
    public EconomyDetailWindow(string stationName, ManufactureRecipe[] recipes, EconomyCatalog catalog, int facilityLevel, EconomyCatalog marketCatalog = null, HistoricalPrices prices = null, bool byHour = true)
    {
        _prices = prices;
        _manufactureMarket = marketCatalog;
        InitializeWindow(stationName + " · 真实配方");
        StackPanel content = new() { Margin = new Thickness(20) };
        content.Children.Add(Heading(stationName, $"{recipes.Length} 条配方 · 当前工位 {facilityLevel} 级", "材料"));
        // When there is no evidence, the label below takes its first branch. This matters because
        // Max over an empty sequence would throw.
        RuleEvidence[] evidence = recipes.SelectMany(r => r.Evidence).ToArray();
        // The specific source wording is used when any evidence URL parses as absolute with the
        // matching host. The timestamp shown is the newest CollectedAt across all recipes.
        content.Children.Add(EconomyVisuals.Label(evidence.Length == 0 ? "资料来源尚未提供" : $"资料来源：{(evidence.Any(e => Uri.TryCreate(e.SourceUrl, UriKind.Absolute, out Uri u) && u.Host == "www.yunmaku.com") ? "三角洲云码库公开制造页" : "已提供的配方来源")} · 采集于 {evidence.Max(e => e.CollectedAt).ToLocalTime():yyyy-MM-dd HH:mm}\n材料按市场采购或军需购买／物资兑换成本，产物报价来源见明细。扣除出售手续费，未知额外制造费用不计入。"));
        // Duplicate item ids make ToDictionary throw. Any recipe whose output or material id is
        // missing here causes a KeyNotFoundException below.
        Dictionary<string, EconomyItem> items = catalog.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        StackPanel rows = new();
        content.Children.Add(rows);
        // Rebuilds every row from the current _prices and _manufactureMarket. This is why it reads
        // the fields rather than the constructor parameters.
        void build()
        {
            rows.Children.Clear();
            // If either prices or the market catalog is missing, there is no calculator. Every
            // estimate is then null and each row shows the fallback text.
            MarketManufacturePrices calculator = _prices is null || _manufactureMarket is null ? null : new(catalog, _manufactureMarket, _prices, PublicMilitarySupplyPrices.TryLoad(), PublicManufacturePricingSupport.TryLoad(), _manufactureMarket.ManufactureReferences);
            Dictionary<string, MarketManufactureResult> estimates = recipes.ToDictionary(r => r.Id, r => calculator?.Calculate(r, facilityLevel), StringComparer.Ordinal);
            // Recipes with an estimate sort first, since false orders before true. Next comes net
            // per hour (or per batch when byHour is false) descending, then required level, then
            // output name. Example: A at 500/h, B at 800/h, C without an estimate gives B, A, C.
            foreach (ManufactureRecipe recipe in recipes.OrderBy(r => estimates[r.Id] is null).ThenByDescending(r => estimates[r.Id] is null ? decimal.MinValue : (byHour ? estimates[r.Id].NetPerHour : estimates[r.Id].Net)).ThenBy(r => r.RequiredLevel).ThenBy(r => items[r.OutputId].Name, StringComparer.CurrentCulture))
            {
                EconomyItem output = items[recipe.OutputId];
                StackPanel row = new() { Margin = new Thickness(14, 13, 14, 13) };
                row.Children.Add(EconomyVisuals.Label($"{output.Name} ×{recipe.OutputQuantity} {output.Unit}", false, 15));
                // Durations are divided by 3600 and shown as hours per facility level, for example
                // 5400 becomes 1.5.
                string hours = string.Join(" · ", recipe.DurationsByLevel.OrderBy(d => d.Key).Select(d => $"{d.Key}级 {(decimal)d.Value / 3600:0.##}小时"));
                row.Children.Add(EconomyVisuals.Label($"所需工位等级 {recipe.RequiredLevel} · {hours}"));
                row.Children.Add(EconomyVisuals.Label("材料：" + string.Join("、", recipe.Materials.Select(m => $"{items[m.ItemId].Name} ×{m.Quantity}")), false, 12));
                MarketManufactureResult estimate = estimates[recipe.Id];
                if (estimate is not null)
                {
                    TextBlock profit = EconomyVisuals.Label("每批市场价净收益 " + EconomyVisuals.Signed(estimate.Net) + " · 每小时 " + EconomyVisuals.Signed(estimate.NetPerHour), false, 14);
                    // The colour follows the per-batch Net even when rows are sorted per hour.
                    // Zero counts as non-negative.
                    profit.Foreground = estimate.Net >= 0 ? EconomyVisuals.Green : EconomyVisuals.Warning; profit.Margin = new Thickness(0, 8, 0, 0); row.Children.Add(profit);
                    row.Children.Add(EconomyVisuals.Label(estimate.ExcludesAdditionalFee ? "未含额外制造费用" : "已扣额外制造费用"));
                    row.Children.Add(new Expander { Header = "收益与材料成本明细", Foreground = EconomyVisuals.Muted, Margin = new Thickness(0, 8, 0, 0), Content = EconomyVisuals.Label(EconomyShell.MarketManufactureCalculationText(estimate)) });
                }
                else
                {
                    // Without a calculator, the generic no-quote text is used. Otherwise the
                    // calculator explains why this recipe has no estimate.
                    row.Children.Add(EconomyVisuals.Label(calculator?.UnavailableReason(recipe, facilityLevel) ?? "尚未加载有效市场报价"));
                }
                // Only the first evidence record is shown. Null-conditional access leaves the
                // fields blank for a recipe without evidence.
                RuleEvidence configRecord = recipe.Evidence.FirstOrDefault();
                var recipeSource = new Expander
                {
                    Header = "配方来源与版本",
                    Foreground = EconomyVisuals.Muted,
                    Margin = new Thickness(0, 8, 0, 0),
                    Content = EconomyVisuals.Label($"{configRecord?.SourceUrl}\n来源配方更新时间：{configRecord?.Version}\n额外制造费用：{(recipe.AdditionalFee is decimal fee ? EconomyShell.Money(fee) : "未提供，不计入市场价估算")}")
                };
                row.Children.Add(recipeSource);
                rows.Children.Add(new Border { Child = row, BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(0, 0, 0, 1) });
            }
        }
        // Runs once now and is kept so RefreshCurrentQuoteValidity can rerun it after new prices
        // arrive.
        build(); _refreshManufacture = build;
        content.Children.Add(Footer("公开配方快照 · 请以游戏内实际制造条件为准"));
        Content = new Border { Background = EconomyVisuals.Panel, BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
    }

    /// <summary>
    /// Builds a three-column header (icon, name with subtitle, close button) that also acts as the
    /// window's drag handle.
    /// </summary>
    private Grid Heading(string name, string subtitle, string category, EconomyItem item = null)
    {
        Grid row = new() { Margin = new Thickness(0, 0, 0, 18) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(item is null ? EconomyVisuals.Icon(category, 38) : EconomyVisuals.Icon(item, 38));
        StackPanel text = new();
        text.Children.Add(new TextBlock { Text = name, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = EconomyVisuals.Text });
        TextBlock secondary = EconomyVisuals.Label(subtitle); secondary.Margin = new Thickness(0, 3, 0, 0); text.Children.Add(secondary);
        Grid.SetColumn(text, 1); row.Children.Add(text);
        Button close = new() { Content = "×", Style = (Style)FindResource("EconomyButton"), Width = 32, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, ToolTip = "关闭详情" };
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 2);
        row.Children.Add(close);
        // DragMove requires the left button to be down. Clicks whose source is a Button are
        // skipped so the close button still works.
        row.MouseLeftButtonDown += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed && e.OriginalSource is not Button) DragMove(); };
        return row;
    }

    /// <summary>
    /// Shared footer with a note and a close button. Station mode passes its own note text.
    /// </summary>
    private Grid Footer(string noteText = "历史走势不代表未来价格")
    {
        Grid grid = new() { Margin = new Thickness(0, 17, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock note = EconomyVisuals.Label(noteText); note.VerticalAlignment = VerticalAlignment.Center; grid.Children.Add(note);
        Button close = new() { Content = "关闭", IsCancel = true, Style = (Style)FindResource("EconomyButton") };
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 1); grid.Children.Add(close);
        return grid;
    }

    /// <summary>
    /// Adds one auto-height row with a bordered cell per value. The first column is left-aligned
    /// and the rest right-aligned, and every row except row 0 gets a top border.
    /// </summary>
    private static void AddPackRow(Grid grid, int row, string[] values, bool heading = false)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int column = 0; column < values.Length; column++)
        {
            TextBlock text = EconomyVisuals.Label(values[column], heading, heading ? 11 : 12);
            text.HorizontalAlignment = column == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            Border cell = new() { Child = text, Padding = new Thickness(14, 12, 14, 12), Background = heading ? EconomyVisuals.Brush("#EDF3EF") : Brushes.Transparent, BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(0, row == 0 ? 0 : 1, 0, 0) };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Highlights the chosen range button, then loads history either through the async reader or
    /// synchronously from _prices.
    /// </summary>
    private void SelectRange(int hours)
    {
        if (_invalidated || _item is null) return;
        foreach ((int value, Button button) in _ranges)
        {
            button.Background = value == hours ? EconomyVisuals.Brush("#E5F0E9") : EconomyVisuals.Brush("#EDF3EF");
            button.Foreground = value == hours ? EconomyVisuals.Green : EconomyVisuals.Text;
            button.BorderBrush = value == hours ? EconomyVisuals.Brush("#DFE7E1") : Brushes.Transparent;
        }

        if (_historyReader is not null)
        {
            // Fire-and-forget is acceptable here because ReadRangeAsync catches its own exceptions
            // and ignores stale results.
            _ = ReadRangeAsync(hours);
            return;
        }
        DateTimeOffset? cutoff = _prices?.CutoffAt;
        // The window ends at the shared cutoff and starts the given number of hours earlier. For
        // example, a cutoff of 12:00 with 24 hours starts at 12:00 the previous day.
        _chart.WindowStart = cutoff?.AddHours(-hours);
        _chart.WindowEnd = cutoff;
        _window.Text = cutoff is { } end
            ? $"所选窗口 {hours}h · {end.AddHours(-hours).ToLocalTime():yyyy-MM-dd HH:mm:ss} — {end.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n公共截止 {end.ToLocalTime():yyyy-MM-dd HH:mm:ss} · 仅展示实际报价点，缺失区间留空"
            : $"所选窗口 {hours}h · 无公共截止，历史不足";
        // A current-only snapshot overrides the window description, since there is no history to
        // describe.
        if (_prices?.IsCurrentSnapshot == true) _window.Text = "当前服务器报价 · 尚未提供历史记录，暂无涨跌和走势";
        _points = _prices?.History(_item.Id, TimeSpan.FromHours(hours)) ?? [];
        _chart.Points = _points;
        // The slider maximum is the last index, or 0 with no points. It starts on the newest
        // quote.
        _slider.Maximum = Math.Max(0, _points.Length - 1);
        _slider.Value = _slider.Maximum;
        // Scrubbing needs at least two points. With fewer, the slider is disabled and hidden.
        _slider.IsEnabled = _points.Length > 1;
        _scrub.Visibility = _points.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        _stats[0].Text = _prices?.Latest(_item.Id) is { } current ? EconomyShell.Money(current.SalePrice) : "暂无报价";
        decimal? change = EconomyVisuals.Change(_points);
        _stats[1].Text = EconomyVisuals.Percent(change);
        // The brush depends only on the change's sign, and zero takes the same brush as a rise.
        // With no change, the muted brush is used.
        _stats[1].Foreground = change.HasValue ? EconomyVisuals.Brush(change.Value >= 0 ? "#B6414D" : "#247653") : EconomyVisuals.Muted;
        // On this local path, high and low need at least two points. The reader path shows them
        // for a single point.
        _stats[2].Text = _points.Length < 2 ? "—" : EconomyShell.Money(_points.Max(p => p.SalePrice));
        _stats[3].Text = _points.Length < 2 ? "—" : EconomyShell.Money(_points.Min(p => p.SalePrice));
        _summary.Text = _points.Length < 2 ? "历史不足，暂不展示走势" : $"{_points.Length} 个实际报价点";
        // Called explicitly because the slider may not have changed value, in which case no
        // ValueChanged event fires.
        UpdatePoint();
    }

    /// <summary>
    /// For a current-snapshot item, only the current price cell is refreshed, leaving change, high
    /// and low as they were. A station window rebuilds its recipe rows.
    /// </summary>
    internal void RefreshCurrentQuoteValidity()
    {
        if (_invalidated) return;
        if (!_invalidated && _item is not null &&
            _prices?.IsCurrentSnapshot == true)
        {
            HistoricalQuote current = _prices.Latest(_item.Id);
            _stats[0].Text = current is not null
                ? EconomyShell.Money(current.SalePrice)
                : "暂无报价";
        }

        _refreshManufacture?.Invoke();
    }

    /// <summary>
    /// Swaps in new prices. A null market catalog keeps the previous one, so the recipe calculator
    /// still has both inputs.
    /// </summary>
    internal void UpdateCurrentPrices(HistoricalPrices prices, EconomyCatalog marketCatalog = null)
    {
        if (_invalidated) return;
        _prices = prices;
        if (marketCatalog is not null) _manufactureMarket = marketCatalog;
        RefreshCurrentQuoteValidity();
    }

    /// <summary>
    /// Loads one history range asynchronously. It resets the view to a loading state, awaits the
    /// reader, then fills the chart, stats and text only if this read is still the latest.
    /// </summary>
    internal async Task ReadRangeAsync(int hours)
    {
        if (_invalidated || _item is null || _historyReader is null) return;
        // Cancels the previous read before starting a new one, so that read's token reports
        // cancellation and its result is dropped.
        _historyCancellation?.Cancel(); _historyCancellation?.Dispose();
        _historyCancellation = new CancellationTokenSource();
        CancellationToken cancellation = _historyCancellation.Token;
        // Captured so that, after the await, this read can tell whether a newer read, a close or
        // an invalidation has happened since.
        long generation = unchecked(++_historyGeneration);
        // Clears the old range before awaiting, so the previous range's points and stats are never
        // shown under the new label.
        _historyRead = null; _points = [];
        _chart.Points = _points; _chart.SelectedPointIndex = -1;
        _chart.WindowStart = _chart.WindowEnd = null;
        _chart.ToolTip = null; _stats[1].ToolTip = null;
        _slider.IsEnabled = false; _scrub.Visibility = Visibility.Collapsed;
        _summary.Visibility = Visibility.Visible;
        _summary.Foreground = EconomyVisuals.Muted;
        _summary.Text = "正在读取真实历史…";
        _window.Text = $"{_historySourceLabel} · 所选范围 {hours}h";
        _point.Text = _pointCaption.Text = "";
        _stats[0].Text = _prices?.Latest(_item.Id) is { } current ? EconomyShell.Money(current.SalePrice) : "暂无报价";
        for (int i = 1; i < _stats.Length; i++) _stats[i].Text = "—";
        _stats[1].Foreground = EconomyVisuals.Muted;
        try
        {
            // _historyEnd is null on the first read. Later reads pass the first read's end, so
            // every range shares one end point.
            PriceHistoryRead read = await _historyReader(TimeSpan.FromHours(hours), _historyEnd, cancellation);
            // A newer read, a cancellation or an invalidation wins. In any of those cases this
            // result is discarded without touching the UI.
            if (_invalidated || cancellation.IsCancellationRequested || generation != _historyGeneration) return;
            _historyEnd ??= read.Series.WindowEnd;
            _historyRead = read;
            _points = EconomyShell.HistoryQuotes(read);
            _chart.Points = _points;
            _chart.WindowStart = read.Series.WindowStart;
            _chart.WindowEnd = read.Series.WindowEnd;
            _slider.Maximum = Math.Max(0, _points.Length - 1);
            _slider.Value = _slider.Maximum;
            _slider.IsEnabled = _points.Length > 1;
            _scrub.Visibility = _points.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
            // The change comes from the series itself rather than from the local Change helper
            // used on the synchronous path.
            decimal? change = read.Series.ObservedChangePercent;
            _stats[1].Text = EconomyVisuals.Percent(change);
            _stats[1].Foreground = change.HasValue ? EconomyVisuals.Brush(change.Value >= 0 ? "#B6414D" : "#247653") : EconomyVisuals.Muted;
            _stats[1].ToolTip = _points.Length > 1 ? $"按实际首末记录计算：{_points[0].ObservedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss} 至 {_points[^1].ObservedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "至少两个实际观测点才计算涨跌";
            _stats[2].Text = _points.Length == 0 ? "—" : EconomyShell.Money(_points.Max(p => p.SalePrice));
            _stats[3].Text = _points.Length == 0 ? "—" : EconomyShell.Money(_points.Min(p => p.SalePrice));
            _summary.Text = EconomyShell.HistoryCoverageText(read);
            _window.Text = $"{_historySourceLabel}\n所选窗口 {read.Series.WindowStart.ToLocalTime():yyyy-MM-dd HH:mm:ss} — {read.Series.WindowEnd.ToLocalTime():yyyy-MM-dd HH:mm:ss}（结束时点不含）\n锚定 revision {read.Metadata.AnchorRevision} · 仅实际报价点 · 缺失不补价";
            UpdatePoint();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // The failure text is shown only if this read is still current. The current price cell
            // set before the await stays as it is.
            if (!_invalidated && !cancellation.IsCancellationRequested && generation == _historyGeneration)
            {
                _summary.Text = EconomyShell.HistoryFailureText(ex) + "，当前报价仍按有效期展示。";
                _point.Text = "";
            }
        }
    }

    /// <summary>
    /// Called when the owning account's data becomes invalid. It latches, cancels any read, drops
    /// all price data and callbacks, replaces the content with a notice and closes the window if it
    /// is shown.
    /// </summary>
    internal void InvalidateAccountData()
    {
        if (_invalidated) return;
        _invalidated = true;
        // Bumping the generation makes a read that finishes after this point discard its result,
        // even if it ignores cancellation.
        unchecked { _historyGeneration++; }
        _historyCancellation?.Cancel();
        _historyRead = null;
        _prices = null;
        _refreshManufacture = null; _manufactureMarket = null;
        _points = [];
        _chart.Points = null;
        _chart.WindowStart = null;
        _chart.WindowEnd = null;
        _chart.ToolTip = null;
        _chart.SelectedPointIndex = -1;
        _window.Text = _summary.Text = _point.Text = _pointCaption.Text = "";
        for (int i = 0; i < _stats.Length; i++) _stats[i].Text = "";
        _slider.IsEnabled = false;
        // Replacing Content means that even a window that is not visible, and so is not closed
        // below, shows only the invalid-data notice.
        Content = EconomyVisuals.Label("所属账号的经济数据已失效。");
        if (IsVisible) Close();
    }

    /// <summary>
    /// Describes the quote under the slider in both the short caption and the detailed source
    /// panel. It also marks that quote on the chart.
    /// </summary>
    private void UpdatePoint()
    {
        if (_points.Length == 0) { _point.Text = "所选区间暂无报价记录。"; _pointCaption.Text = "暂无记录"; return; }
        // Clamping keeps the index valid if the slider value falls outside the current array, for
        // example just after the point count drops.
        int index = Math.Clamp((int)_slider.Value, 0, _points.Length - 1);
        HistoricalQuote point = _points[index];
        _chart.SelectedPointIndex = index;
        _pointCaption.Text = $"{point.ObservedAt.ToLocalTime():MM-dd HH:mm} · {EconomyShell.Money(point.SalePrice)}";
        _point.Text = $"{point.ObservedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {EconomyShell.Money(point.SalePrice)} 哈夫币\n{point.Source} · 原始批次 {point.BatchId}";
        if (_historyRead is { } read)
        {
            // Relies on read.Points lining up by index with _points, which ReadRangeAsync derives
            // from the same read.
            PriceHistoryPoint detail = read.Points[index];
            _point.Text += $"\nrevision {detail.Revision} · {detail.SnapshotStatus} · {detail.SourceKind}\n采集批次 {detail.CollectorBatchId ?? "—"} · 观测 {detail.ObservationId ?? "—"}\n保留副本 {detail.RawSnapshotCopies} · 价格变体 {detail.PriceVariantCount} · 来源变体 {detail.ObservationVariantCount}\n原有效期至 {detail.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss} · 仅历史展示";
        }
    }
}
