/*
 * Implements a WPF economy panel with four views: a market price list, manufacturing profit cards
 * per workstation, ammo pack picks, and readiness-tier loadouts. RefreshAsync loads a catalog and
 * a price batch at the same time and validates the catalog. It stores them in _catalog and
 * _prices, and every Render method rebuilds its view from those fields plus _loadouts, _owned and
 * the filter fields. Market rows fetch 24-hour item history lazily for the visible page only.
 * Loadout snapshots are written to disk under a hashed account key. Account changes and
 * authorization failures go through ClearAccountData, which cancels in-flight work, bumps
 * generation counters so late results are dropped, and writes revocation markers that block cached
 * snapshots until an online read succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using BrineVel.Economy;
using AutomationProperties = System.Windows.Automation.AutomationProperties;

namespace BrineVel.App;

public partial class EconomyShell : UserControl, IDisposable
{
    /// <summary>
    /// View model for one market grid row. Display values are computed on each read from the item
    /// and the shared price batch. A per-item history read applied through ApplyHistory takes
    /// priority over the batch's own history.
    /// </summary>
    public sealed class MarketRow(EconomyItem item, HistoricalPrices? prices, bool favorite = false) : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Per-item history read. Null means no read has been applied, and WindowStart, WindowEnd
        /// and History then fall back to the price batch.
        /// </summary>
        private PriceHistoryRead? _itemHistory;
        /// <summary>
        /// Quotes converted from _itemHistory's points. Null exactly when _itemHistory is null.
        /// </summary>
        private HistoricalQuote[]? _history;
        /// <summary>
        /// Text shown in place of the window description while no history read is applied, such as
        /// a loading or failure message.
        /// </summary>
        private string? _historyStatus;
        /// <summary>
        /// Stores the read, or null plus a status text, and raises PropertyChanged for each
        /// property that reads these fields so bound cells redraw. RenderMarket builds fresh rows
        /// each time and calls this for cached reads. ReadVisibleHistoryAsync calls it first with a
        /// status and later with the result.
        /// </summary>
        internal void ApplyHistory(PriceHistoryRead? history, string? status)
        {
            _itemHistory = history;
            // Same point-to-quote mapping as HistoryQuotes, with ExpiresAt copied through the
            // initializer.
            _history = history is null ? null : history.Points.Select(p => new HistoricalQuote(p.StableItemId, p.SalePrice, p.ObservedAt, p.SourceId, p.SnapshotId) { ExpiresAt = p.ExpiresAt }).ToArray();
            _historyStatus = status;
            // Any new property that reads _itemHistory, _history or _historyStatus must be added
            // to this list, or bound cells keep showing the old value.
            foreach (var property in new[] { nameof(History), nameof(WindowStart), nameof(WindowEnd), nameof(WindowText), nameof(Change), nameof(ChangeText), nameof(ChangeBrush) })
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
        }
        public EconomyItem Item { get; } = item;
        public string CategoryText => EconomyVisuals.CategoryName(EconomyItemPresentation.Category(Item));
        public string Subtitle => $"{Item.Category} · {Item.Unit}";
        /// <summary>
        /// Null when no batch is loaded or the batch has no quote for this item. The sort code puts
        /// such rows last.
        /// </summary>
        public decimal? Price => prices?.Latest(Item.Id)?.SalePrice;
        public string PriceText => Price is { } price ? Money(price) : "暂无报价";
        public string UnitText => Price is null ? "暂无报价" : $"哈夫币／{Item.Unit}";
        /// <summary>
        /// Shows the observation time of the latest quote in local time, or a dash when there is no
        /// quote.
        /// </summary>
        public string TimeText => prices?.Latest(Item.Id)?.ObservedAt.ToLocalTime().ToString("MM-dd HH:mm:ss") ?? "—";
        /// <summary>
        /// Without an item read, the window is the 24 hours ending at the batch cutoff. A cutoff of
        /// 12:00 gives a start of 12:00 on the previous day.
        /// </summary>
        public DateTimeOffset? WindowStart => _itemHistory?.Series.WindowStart ?? prices?.CutoffAt?.AddHours(-24);
        public DateTimeOffset? WindowEnd => _itemHistory?.Series.WindowEnd ?? prices?.CutoffAt;
        /// <summary>
        /// Priority order: the status text, then the current-snapshot text, then the
        /// insufficient-history text when there is no end, then the formatted window. With no item
        /// read, start and end both come from the same cutoff, so WindowStart has a value whenever
        /// end does.
        /// </summary>
        public string WindowText => _itemHistory is null
            ? _historyStatus ?? (prices?.IsCurrentSnapshot == true ? "当前服务器报价，暂无历史走势" : WindowEnd is not { } end ? "历史不足" : $"24h窗口 {WindowStart.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss} — {end.ToLocalTime():yyyy-MM-dd HH:mm:ss} · 公共截止 · 仅实际报价点")
            : HistoryCoverageText(_itemHistory);
        /// <summary>
        /// Falls back to the batch's last 24 hours for this item, and then to an empty array, so
        /// History is never null.
        /// </summary>
        public HistoricalQuote[] History => _history ?? prices?.History(Item.Id, TimeSpan.FromHours(24)) ?? [];
        public decimal? Change => EconomyVisuals.Change(History);
        public string ChangeText => EconomyVisuals.Percent(Change);
        /// <summary>
        /// A negative change picks the first brush, a zero or positive change picks the second, and
        /// a null change uses the muted brush.
        /// </summary>
        public Brush ChangeBrush => Change is { } change ? EconomyVisuals.Brush(change < 0 ? "#247653" : "#B6414D") : EconomyVisuals.Muted;
        /// <summary>
        /// The favorite flag is fixed at construction, so toggling a favorite only shows after
        /// RenderMarket rebuilds the rows.
        /// </summary>
        public string FavoriteText => favorite ? "★" : "☆";
        public Brush FavoriteBrush => favorite ? EconomyVisuals.Warning : EconomyVisuals.Muted;
        public Geometry IconGeometry => EconomyVisuals.IconGeometry(Item);
        public Brush IconForeground => EconomyVisuals.IconForeground(Item);
        public Brush IconBackground => EconomyVisuals.IconBackground(Item);
        public Brush IconBorder => EconomyVisuals.IconBorder(Item);
    }
    /// <summary>
    /// Cache of per-item history reads keyed by item id with ordinal comparison. ResetItemHistory
    /// empties it on every refresh and account clear, so an entry never outlives the batch it was
    /// read for.
    /// </summary>
    private readonly Dictionary<string, PriceHistoryRead> _itemHistories = new(StringComparer.Ordinal);
    /// <summary>
    /// Optional per-item history source. When null, no history reads happen and rows use only batch
    /// history.
    /// </summary>
    private readonly IItemPriceHistorySource? _itemHistorySource;
    /// <summary>
    /// Token source for the current round of visible-row history reads. It is linked to
    /// _cancellation, so an account clear cancels it too.
    /// </summary>
    private CancellationTokenSource? _visibleHistory;
    /// <summary>
    /// Counter of history read rounds. A read whose captured value differs from the current one
    /// finished for an older page or batch and is dropped.
    /// </summary>
    private long _historyView;
    /// <summary>
    /// Increments the round counter before cancelling, so continuations already past their await
    /// also see a mismatch. It then clears the cache so rows from a new batch are read fresh.
    /// </summary>
    private void ResetItemHistory()
    {
        _historyView++;
        _visibleHistory?.Cancel();
        _visibleHistory?.Dispose();
        _visibleHistory = null;
        _itemHistories.Clear();
    }
    /// <summary>
    /// Reads 24-hour history for the rows on the current grid page concurrently. Cached reads are
    /// applied at once, and the others show a loading status until their read completes. A result
    /// is cached and applied only if the round, the account and the token are all unchanged, so
    /// paging quickly or switching accounts cannot put old data on new rows.
    /// </summary>
    private async Task ReadVisibleHistoryAsync()
    {
        // Does nothing without a history source, after dispose, without an active account, or
        // before a catalog is loaded.
        if (_itemHistorySource is null || _disposed || _activeAccount is not { } account || _catalog is null) return;
        // Cancels the previous page's reads, because only the newest round's rows are bound to the
        // grid.
        _visibleHistory?.Cancel();
        _visibleHistory?.Dispose();
        _visibleHistory = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token);
        var cancellation = _visibleHistory.Token;
        var view = ++_historyView;
        // ToArray takes the rows before any await, because RenderMarket may replace ItemsSource
        // while reads are running.
        await Task.WhenAll(MarketGrid.Items.OfType<MarketRow>().ToArray().Select(async row =>
        {
            if (_itemHistories.TryGetValue(row.Item.Id, out var cached)) { row.ApplyHistory(cached, null); return; }
            row.ApplyHistory(null, "历史读取中");
            try
            {
                var read = await _itemHistorySource.ReadAsync(account, row.Item.Id, TimeSpan.FromHours(24), null, cancellation);
                // Compares with the live account delegate, so a sign-out or account switch during
                // the read drops the result without caching it.
                if (cancellation.IsCancellationRequested || view != _historyView || account != _account()) return;
                _itemHistories[row.Item.Id] = read;
                row.ApplyHistory(read, null);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception error)
            { if (!cancellation.IsCancellationRequested && view == _historyView && account == _account()) row.ApplyHistory(null, HistoryFailureText(error)); }
        }));
    }
    /// <summary>
    /// Maps a history read failure to a status text. The HTTP status codes 404, 403, 409 and 429,
    /// an unauthorized observation error, and JSON or data validation errors each get a specific
    /// message. Anything else gets the generic message.
    /// </summary>
    internal static string HistoryFailureText(Exception error) => error switch
    {
        HttpRequestException request when request.StatusCode is System.Net.HttpStatusCode.NotFound => "历史接口暂未提供",
        HttpRequestException request when request.StatusCode is System.Net.HttpStatusCode.Forbidden => "历史无读取权限",
        HttpRequestException request when request.StatusCode is System.Net.HttpStatusCode.Conflict => "历史保留范围已变化，请刷新",
        HttpRequestException request when request.StatusCode is System.Net.HttpStatusCode.TooManyRequests => "历史读取繁忙，请稍后重试",
        BrineVel.ClientObservability.ObservationUnauthorizedException => "历史登录已失效",
        InvalidDataException or System.Text.Json.JsonException => "历史数据校验失败",
        _ => "历史暂不可用"
    };
    /// <summary>
    /// Static form of the point-to-quote mapping used by MarketRow.ApplyHistory.
    /// </summary>
    internal static HistoricalQuote[] HistoryQuotes(PriceHistoryRead read) => read.Points
        .Select(p => new HistoricalQuote(p.StableItemId, p.SalePrice, p.ObservedAt, p.SourceId, p.SnapshotId) { ExpiresAt = p.ExpiresAt }).ToArray();
    /// <summary>
    /// Builds a one-line coverage description joined by separators. It shows the actual first and
    /// last record times with the point count, or a no-records text. It adds the longest gap
    /// between neighbouring points, a note when more than one (SourceId, SourceKind) pair appears,
    /// a retention note, a gap note, and a fixed legend.
    /// </summary>
    internal static string HistoryCoverageText(PriceHistoryRead read)
    {
        var meta = read.Metadata;
        var actual = meta.ActualFirstObservedAt is { } first && meta.ActualLastObservedAt is { } last ? $"实际记录 {first.ToLocalTime():MM-dd HH:mm} — {last.ToLocalTime():MM-dd HH:mm} · {read.Points.Length} 个报价点" : "所选区间没有观测记录";
        // Gaps are differences between neighbouring points in the order given. Points at 10:00,
        // 11:30 and 15:00 give 1.5 and 3.5 hours, so the maximum is 3.5, formatted "3.5". With no
        // points or one point, DefaultIfEmpty yields zero.
        var maximumGap = read.Points.Zip(read.Points.Skip(1), (a, b) => b.ObservedAt - a.ObservedAt).DefaultIfEmpty(TimeSpan.Zero).Max();
        // The gap clause appears only with two or more points, because a single point has no gap
        // to report.
        return actual + (read.Points.Length > 1 ? $" · 相邻观测最长间隔 {maximumGap.TotalHours:0.#} 小时" : "")
            + (read.Points.Select(p => (p.SourceId, p.SourceKind)).Distinct().Skip(1).Any() ? " · 包含不同来源，涨跌仅比较实际记录" : "")
            + (meta.RetentionTruncated ? $" · 服务器保留 {meta.SnapshotRetentionDays} 天，所选范围未完整覆盖" : "")
            + (meta.Gaps.Length > 0 ? " · 首尾空缺留白" : "") + " · 虚线：间隔超过3小时或来源变化 · 按首末实际记录计算涨跌，不补价";
    }
    /// <summary>
    /// Profit subpage, manufacture or packs, that the ProfitTab opens next. Tab_Click updates it
    /// whenever one of those pages is chosen.
    /// </summary>
    private string _profitKind = "manufacture";
    /// <summary>
    /// Loadout group filter by group name. The "全部" value shows every group.
    /// </summary>
    private string _loadoutPreference = "全部";
    private readonly HashSet<string> _favorites = new(StringComparer.Ordinal);
    internal int MarketResultCount => _marketRows.Length;
    /// <summary>
    /// Null without an active account. Otherwise the file is named by the hashed account key in an
    /// "economy-preferences" folder next to the cache root, or inside the cache root when it has no
    /// parent directory.
    /// </summary>
    private string? PreferencePath => _activeAccount is null ? null : Path.Combine(Path.GetDirectoryName(_cacheRoot) ?? _cacheRoot, "economy-preferences", AccountCacheKey(_activeAccount) + ".json");
    /// <summary>
    /// Loads favorites and the sort choice for the active account, or the empty preferences without
    /// one. The _readingPreferences flag stops the selection change raised by setting MarketSort
    /// from saving the half-loaded state back to disk.
    /// </summary>
    private void ReadPreferences()
    {
        _readingPreferences = true;
        try
        {
            _favorites.Clear();
            var preferences = PreferencePath is { } path ? EconomyViewPreferences.Read(path) : EconomyViewPreferences.Empty;
            _favorites.UnionWith(preferences.Favorites);
            // Unknown or missing sort tags map to index 0, the default order.
            MarketSort.SelectedIndex = preferences.Sort switch { "price-asc" => 1, "price-desc" => 2, "change" => 3, _ => 0 };
            // The favorites-only filter is never persisted and always starts unchecked.
            OnlyFavorites.IsChecked = false;
        }
        finally { _readingPreferences = false; }
    }
    private void SavePreferences()
    {
        // Skips saving while preferences are being read, after dispose, while access is denied, or
        // when there is no active account.
        if (_readingPreferences || _disposed || _accessDenied || _historySecurityDenied || PreferencePath is not { } path) return;
        // Favorites are written in ordinal order, so the same set always produces the same file
        // contents. A sort item without a string tag is saved as "default".
        new EconomyViewPreferences((MarketSort.SelectedItem as ComboBoxItem)?.Tag as string ?? "default", [.. _favorites.Order(StringComparer.Ordinal)]).Save(path);
    }
    /// <summary>
    /// Token for all account-bound work. ClearAccountData cancels it and replaces it with a new
    /// one.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Loadout snapshots keyed by readiness tier. Filled by online reads or by the stale disk
    /// cache.
    /// </summary>
    private readonly Dictionary<int, LoadoutSnapshot> _loadouts = [];
    private string _page = "market";
    /// <summary>
    /// Item id to owned quantity, set by the owned checkboxes on loadout tiles. It is subtracted in
    /// the budget filter and the additional-purchase total.
    /// </summary>
    private readonly Dictionary<string, int> _owned = new(StringComparer.Ordinal);
    /// <summary>
    /// Index of the candidate shown for each loadout group name. RenderLoadouts clamps it whenever
    /// the candidate list shrinks.
    /// </summary>
    private readonly Dictionary<string, int> _candidatePage = new(StringComparer.Ordinal);
    /// <summary>
    /// (account, tier) pairs with a loadout read in flight, so repeated clicks do not start
    /// duplicate reads.
    /// </summary>
    private readonly HashSet<(string Account, int Level)> _readingLoadouts = [];
    /// <summary>
    /// Switches pages by the clicked toggle's tag and keeps the check states and page visibility in
    /// step. Choosing the loadout page also triggers a read of the current tier.
    /// </summary>
    private async void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: string page }) return;
        // The ProfitTab reopens whichever profit subpage was last chosen instead of using its own
        // tag.
        if (sender == ProfitTab) page = _profitKind;
        if (page is "manufacture" or "packs") _profitKind = page;
        _page = page;
        MarketTab.IsChecked = page == "market";
        ProfitTab.IsChecked = page is "manufacture" or "packs";
        ManufactureTab.IsChecked = page == "manufacture";
        PacksTab.IsChecked = page == "packs";
        LoadoutTab.IsChecked = page == "loadout";
        MarketPage.Visibility = page == "market" ? Visibility.Visible : Visibility.Collapsed;
        ProfitPage.Visibility = page is "manufacture" or "packs" ? Visibility.Visible : Visibility.Collapsed;
        ManufacturePage.Visibility = page == "manufacture" ? Visibility.Visible : Visibility.Collapsed;
        PacksPage.Visibility = page == "packs" ? Visibility.Visible : Visibility.Collapsed;
        LoadoutPage.Visibility = page == "loadout" ? Visibility.Visible : Visibility.Collapsed;
        // Only resets an enabled button, so a refresh in progress keeps its in-progress label.
        if (RefreshButton.IsEnabled) ResetRefreshButton();
        if (page == "loadout") await ReadLoadoutsAsync();
    }
    /// <summary>
    /// Ignored before construction finishes and while RebuildFineCategories clears and refills the
    /// combo box, which raises selection changes. Filtering always returns to the first page, and
    /// only a sort change is persisted.
    /// </summary>
    private void MarketFilter_Changed(object sender, RoutedEventArgs e) { if (_ready && !_rebuildingCategories) { _marketPage = 0; RenderMarket(); if (sender == MarketSort) SavePreferences(); } }
    /// <summary>
    /// Rows per market page. ReadVisibleHistoryAsync reads at most this many items per round.
    /// </summary>
    private const int MarketPageSize = 8;
    private int _marketPage;
    private MarketRow[] _marketRows = [];
    private string _marketCategory = "全部";
    /// <summary>
    /// Recreates one chip per group so the checked chip always matches _marketCategory.
    /// RenderMarket calls it at the end of each render.
    /// </summary>
    private void RebuildCategoryChips()
    {
        CategoryChips.Children.Clear();
        foreach (var category in EconomyItemPresentation.Groups)
        {
            var button = new ToggleButton { Content = category, Tag = category, Style = (Style)FindResource("EconomyChip"), Margin = new Thickness(0, 0, 7, 0), IsChecked = _marketCategory == category };
            // Each chip click sets the group and returns to page one. It then refills the fine
            // categories for that group before rendering, so the fine filter never refers to a
            // category outside the group.
            button.Click += (_, _) => { _marketCategory = category; _marketPage = 0; RebuildFineCategories(); RenderMarket(); };
            CategoryChips.Children.Add(button);
        }
    }
    /// <summary>
    /// Refills the fine category choices with an "all" entry followed by the distinct categories of
    /// items in the current group, in ordinal order. Without a catalog only the "all" entry
    /// remains. The guard flag suppresses MarketFilter_Changed during the refill.
    /// </summary>
    private void RebuildFineCategories()
    {
        _rebuildingCategories = true;
        try
        {
            CategoryChoice.Items.Clear();
            CategoryChoice.Items.Add("全部分类");
            if (_catalog is not null) foreach (var category in _catalog.Items.Where(i => _marketCategory == "全部" || EconomyItemPresentation.Group(i) == _marketCategory).Select(i => i.Category).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)) CategoryChoice.Items.Add(category);
            CategoryChoice.SelectedIndex = 0;
        }
        finally { _rebuildingCategories = false; }
    }
    /// <summary>
    /// HashSet.Add returns false when the id is already present, so a single call toggles the
    /// favorite. Marking the event handled stops the click from routing further up the tree.
    /// </summary>
    private void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        if (!_favorites.Add(id)) _favorites.Remove(id);
        e.Handled = true;
        SavePreferences();
        RenderMarket();
    }
    /// <summary>
    /// The button tag holds a signed page step such as "-1" or "1". RenderMarket clamps the result
    /// to the valid page range.
    /// </summary>
    private void MarketPage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string delta })
        {
            _marketPage += int.Parse(delta);
            RenderMarket();
        }
    }
    /// <summary>
    /// Filters the catalog items, sorts them, keeps one page for the grid, updates the counters and
    /// pager, and starts history reads for that page.
    /// </summary>
    private void RenderMarket()
    {
        // Without a catalog it shows the empty state, with a login prompt when no account is
        // signed in and a retry prompt otherwise.
        if (_catalog is null)
        {
            _marketRows = [];
            MarketCount.Text = "0 个物资";
            MarketPageNumber.Text = "1 / 1";
            MarketPrevious.IsEnabled = MarketNext.IsEnabled = false;
            MarketEmpty.Text = _account() is null ? "请登录后查看价格" : "暂无价格数据，请刷新重试";
            ClearMarketButton.Visibility = Visibility.Collapsed;
            MarketEmptyPanel.Visibility = Visibility.Visible;
            return;
        }
        var query = SearchText.Text.Trim();
        var category = CategoryChoice.SelectedItem as string;
        // An empty query matches every name. Rows are rebuilt on every render, and cached history
        // reads are applied right away so already-read rows do not flash a loading state.
        var rows = _catalog.Items.Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && (_marketCategory == "全部" || EconomyItemPresentation.Group(i) == _marketCategory) && (category is null or "全部分类" || i.Category == category) && (OnlyFavorites.IsChecked != true || _favorites.Contains(i.Id))).Select(i => { var row = new MarketRow(i, _prices, _favorites.Contains(i.Id)); if (_itemHistories.TryGetValue(i.Id, out var history)) row.ApplyHistory(history, null); return row; });
        // OrderBy on !HasValue sorts false before true, so rows without a value go last. Ascending
        // prices 5, none, 3 become 3, 5, none. The change sort only ranks rows whose history gives
        // a Change value.
        rows = ((MarketSort.SelectedItem as ComboBoxItem)?.Tag as string) switch
        {
            "price-asc" => rows.OrderBy(r => !r.Price.HasValue).ThenBy(r => r.Price),
            "price-desc" => rows.OrderBy(r => !r.Price.HasValue).ThenByDescending(r => r.Price),
            "change" => rows.OrderBy(r => !r.Change.HasValue).ThenByDescending(r => r.Change),
            _ => rows
        };
        _marketRows = rows.ToArray();
        // The page count is at least one. 17 rows give ceil(17 / 8) = 3 pages, and 0 rows give 1.
        int pages = Math.Max(1, (int)Math.Ceiling(_marketRows.Length / (double)MarketPageSize));
        // Clamping keeps the page valid after paging past either end or after a filter shrinks the
        // results.
        _marketPage = Math.Clamp(_marketPage, 0, pages - 1);
        // Only the current page is bound, so only those rows appear in MarketGrid.Items for the
        // history read.
        MarketGrid.ItemsSource = _marketRows.Skip(_marketPage * MarketPageSize).Take(MarketPageSize).ToArray();
        MarketCount.Text = $"{_marketRows.Length} 个物资";
        MarketPageNumber.Text = $"{_marketPage + 1} / {pages}";
        MarketPrevious.IsEnabled = _marketPage > 0;
        MarketNext.IsEnabled = _marketPage + 1 < pages;
        MarketEmpty.Text = "没有匹配的物资";
        MarketEmptyPanel.Visibility = _marketRows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearMarketButton.Visibility = Visibility.Visible;
        RebuildCategoryChips();
        // Runs without awaiting. Each row's read catches its own failures inside
        // ReadVisibleHistoryAsync.
        _ = ReadVisibleHistoryAsync();
    }
    /// <summary>
    /// Opens item details for a row click. It walks up from the clicked element to its DataGridRow
    /// and stops early at any button, so favorite and other button clicks inside a row do not also
    /// open details.
    /// </summary>
    private void Market_Open(object sender, MouseButtonEventArgs e)
    {
        var original = e.OriginalSource as DependencyObject;
        while (original is not null and not DataGridRow)
        {
            if (original is ButtonBase) return;
            // Content elements such as text runs are not visuals, so their parent comes from
            // ContentOperations or their FrameworkContentElement parent. Visuals use the visual
            // tree, and anything else uses the logical tree.
            original = original is ContentElement content ? System.Windows.ContentOperations.GetParent(content) ?? ((content as FrameworkContentElement)?.Parent) : original is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(original) : LogicalTreeHelper.GetParent(original);
        }
        if (original is DataGridRow { Item: MarketRow row }) OpenItem(row.Item.Id);
    }
    private void Market_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the selected row and marks the key handled so the grid does not also move
        // the selection.
        if (e.Key is Key.Enter && MarketGrid.SelectedItem is MarketRow row) { OpenItem(row.Item.Id); e.Handled = true; }
    }
    private void ManufactureFilter_Changed(object sender, RoutedEventArgs e) { if (_ready) RenderManufacture(); }
    /// <summary>
    /// Restores the same control selections the constructor sets, then redraws.
    /// </summary>
    private void ResetManufacture_Click(object sender, RoutedEventArgs e)
    {
        FacilityLevel.SelectedIndex = 2;
        ManufactureSort.SelectedIndex = 0;
        ManufactureHours.SelectedIndex = 0;
        RenderManufacture();
    }
    private void ApplyManufacture_Click(object sender, RoutedEventArgs e) => RenderManufacture();
    /// <summary>
    /// Clears the group, fine category, search text, favorites-only filter and page. Sort order and
    /// the favorites themselves are kept.
    /// </summary>
    private void ClearMarket_Click(object sender, RoutedEventArgs e) { _marketCategory = "全部"; RebuildFineCategories(); SearchText.Text = ""; OnlyFavorites.IsChecked = false; _marketPage = 0; RenderMarket(); }
    /// <summary>
    /// Selected readiness tier, used as a key into ReadinessTiers.Thresholds and _loadouts.
    /// </summary>
    private int _lv;
    private int _loadoutGroupPage;
    /// <summary>
    /// Set at the end of the constructor. Render methods and change handlers check it and ignore
    /// events raised while controls are being set up.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Re-entrancy guard for RenderLoadouts, since setting IsChecked on tier buttons while
    /// rendering can raise handlers that render again.
    /// </summary>
    private bool _rendering;
    private bool _readingPreferences;
    private bool _rebuildingCategories;
    /// <summary>
    /// A budget change returns to the first group page, because the filtered candidates may change.
    /// </summary>
    private void Budget_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_ready) { _loadoutGroupPage = 0; RenderLoadouts(); }
    }
    /// <summary>
    /// Rebuilds the loadout page for the selected tier. It first resets every control to an empty
    /// default, so each early return leaves a consistent empty view. It then handles replay mode, a
    /// missing snapshot and an invalid budget. Otherwise it shows the freshness status, group
    /// chips, two groups per page, and for each group one candidate card with its own pager.
    /// </summary>
    private void RenderLoadouts()
    {
        if (!_ready || _rendering) return;
        _rendering = true;
        try
        {
            // Tier tags are boxed ints set in the constructor, so the unboxing cast matches them.
            foreach (ToggleButton tier in TierButtons.Children) tier.IsChecked = (int)tier.Tag == _lv;
            LoadoutCards.Children.Clear();
            LoadoutPreferences.Children.Clear();
            BudgetError.Text = "";
            LoadoutEmpty.Visibility = Visibility.Visible;
            LoadoutGroupCount.Text = "0 个分组";
            LoadoutPageNumber.Text = "1 / 1";
            LoadoutPrevious.IsEnabled = LoadoutNext.IsEnabled = false;
            LoadoutStatus.ToolTip = null;
            LoadoutStatus.Foreground = EconomyVisuals.Muted;
            if (IsHistoryReplay)
            {
                _loadouts.Clear();
                LoadoutStatus.Text = "离线历史模式不提供 V4 数据";
                LoadoutEmptyText.Text = "此历史批次不含战备方案";
                return;
            }
            if (!_loadouts.TryGetValue(_lv, out var snapshot))
            {
                LoadoutStatus.Text = "暂无缓存方案";
                LoadoutEmptyText.Text = "选择档位，读取已有服务器缓存";
                return;
            }
            // A snapshot counts as stale when its state is not "fresh" or its expiry has passed.
            // Cached and failed-refresh snapshots are marked "stale" explicitly.
            var stale = snapshot.CacheState != "fresh" || snapshot.ExpiresAt <= DateTimeOffset.UtcNow;
            LoadoutStatus.Text = stale ? $"旧缓存 · {snapshot.UpstreamAt.ToLocalTime():MM-dd HH:mm}" : $"● {snapshot.UpstreamAt.ToLocalTime():HH:mm} 更新";
            LoadoutStatus.Foreground = stale ? EconomyVisuals.Warning : EconomyVisuals.Green;
            LoadoutStatus.ToolTip = $"{(stale ? "旧缓存" : "缓存快照")}\n批次 {snapshot.BatchId}\n上游 {snapshot.UpstreamAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n获取 {snapshot.FetchedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n到期 {snapshot.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n仅筛选服务器缓存；刷新不触发上游计算。";
            decimal? budget = null;
            // An empty budget means no limit and passes null to FilterBudget.
            if (!string.IsNullOrWhiteSpace(BudgetText.Text))
            {
                // Parses with the current culture and Number style, which accepts group separators
                // such as "12,000" in cultures that use a comma. Negative values and unparsable
                // input show an error and stop rendering.
                if (!decimal.TryParse(BudgetText.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) || parsed < 0)
                {
                    BudgetError.Text = "请输入非负预算";
                    LoadoutEmptyText.Text = "修改预算后查看方案";
                    return;
                }
                budget = parsed;
            }
            // Falls back to all groups when the chosen group is no longer in the snapshot, for
            // example after switching tiers.
            if (_loadoutPreference != "全部" && !snapshot.Groups.Any(g => g.Name == _loadoutPreference)) _loadoutPreference = "全部";
            foreach (var name in new[] { "全部" }.Concat(snapshot.Groups.Select(g => g.Name).Distinct()))
            {
                var chip = new ToggleButton { Content = name, Style = (Style)FindResource("EconomyChip"), Margin = new Thickness(0, 0, 5, 4), IsChecked = name == _loadoutPreference };
                chip.Click += (_, _) => { _loadoutPreference = name; _loadoutGroupPage = 0; RenderLoadouts(); };
                LoadoutPreferences.Children.Add(chip);
            }
            var groups = snapshot.Groups.Where(g => _loadoutPreference == "全部" || g.Name == _loadoutPreference).ToArray();
            // Two groups per page, so 5 groups give 3 pages.
            int pages = Math.Max(1, (int)Math.Ceiling(groups.Length / 2d));
            _loadoutGroupPage = Math.Clamp(_loadoutGroupPage, 0, pages - 1);
            LoadoutGroupCount.Text = $"{groups.Length} 个分组";
            LoadoutPageNumber.Text = $"{_loadoutGroupPage + 1} / {pages}";
            LoadoutPrevious.IsEnabled = _loadoutGroupPage > 0;
            LoadoutNext.IsEnabled = _loadoutGroupPage + 1 < pages;
            LoadoutEmpty.Visibility = groups.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var group in groups.Skip(_loadoutGroupPage * 2).Take(2))
            {
                // Candidates left after the budget and owned-item filter. Changing owned items or
                // the budget can shrink this list.
                var candidates = EconomyCalculations.FilterBudget(group, budget, _owned.Select(p => new OwnedQuantity(p.Key, p.Value)));
                var stack = new StackPanel();
                var card = new Border { Child = stack, Background = EconomyVisuals.Panel, BorderBrush = EconomyVisuals.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), ClipToBounds = true };
                var header = new Grid { Margin = new Thickness(16, 13, 14, 12) };
                header.ColumnDefinitions.Add(new());
                header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var title = EconomyVisuals.Label(group.Name, false, 14);
                title.FontWeight = FontWeights.SemiBold;
                title.VerticalAlignment = VerticalAlignment.Center;
                header.Children.Add(title);
                stack.Children.Add(header);
                if (candidates.Length == 0)
                {
                    var empty = EconomyVisuals.Label("预算内暂无方案", true, 13);
                    empty.Margin = new Thickness(16, 36, 16, 36);
                    stack.Children.Add(empty);
                }
                else
                {
                    // A group without a stored index starts at 0. Clamping keeps the index valid
                    // when the candidate list shrinks, and the clamped value is stored back.
                    var index = Math.Clamp(_candidatePage.GetValueOrDefault(group.Name), 0, candidates.Length - 1);
                    _candidatePage[group.Name] = index;
                    var candidate = candidates[index];
                    // Tags the card with the shown candidate's id.
                    card.Tag = "loadout-candidate:" + candidate.Id;
                    var pager = new StackPanel { Orientation = Orientation.Horizontal };
                    // Both pager buttons capture the current index and re-render. They are
                    // disabled at the first and last candidate.
                    var previous = Action("‹", () => { _candidatePage[group.Name] = index - 1; RenderLoadouts(); }, index > 0);
                    var next = Action("›", () => { _candidatePage[group.Name] = index + 1; RenderLoadouts(); }, index + 1 < candidates.Length);
                    previous.ToolTip = "上一个方案";
                    next.ToolTip = "下一个方案";
                    previous.Padding = next.Padding = new Thickness(8, 0, 8, 0);
                    previous.MinHeight = next.MinHeight = 28;
                    pager.Children.Add(previous);
                    var position = EconomyVisuals.Label($"{index + 1:00} / {candidates.Length:00}", true, 14);
                    position.VerticalAlignment = VerticalAlignment.Center;
                    position.Margin = new Thickness(9, 0, 9, 0);
                    pager.Children.Add(position);
                    pager.Children.Add(next);
                    Grid.SetColumn(pager, 1);
                    header.Children.Add(pager);
                    stack.Children.Add(LoadoutSummary(candidate));
                    // Merges repeated items across slots by id, name, price and acquisition,
                    // summing quantities and joining distinct slot names. One item in two slots
                    // with quantity 1 each becomes quantity 2 with "slotA / slotB".
                    var entries = candidate.Items.GroupBy(i => (i.Id, i.Name, i.Price, i.Acquisition, i.AcquisitionNote))
                        .Select(g => (Item: g.First() with { Quantity = g.Sum(i => i.Quantity) }, Slots: string.Join(" / ", g.Select(i => i.Slot).Distinct()))).ToArray();
                    var board = new Grid { Margin = new Thickness(9, 10, 9, 6) };
                    for (var column = 0; column < 3; column++) board.ColumnDefinitions.Add(new());
                    // An entry counts as a weapon when any of its merged slots is a weapon slot,
                    // so the joined slot text is split back into names.
                    var weapons = entries.Where(entry => entry.Slots.Split(" / ").Any(IsLoadoutWeaponSlot)).ToArray();
                    // Entries whose joined slot text is exactly one of the four listed gear slots
                    // come first. OrderBy is stable, so the rest keep their original order.
                    var others = new Queue<(LoadoutItem Item, string Slots)>(entries.Where(entry => !entry.Slots.Split(" / ").Any(IsLoadoutWeaponSlot)).OrderBy(entry => entry.Slots is "头盔" or "护甲" or "胸挂" or "背包" ? 0 : 1));
                    var row = 0;
                    // Each weapon takes a row spanning columns 0 and 1, with the next queued entry
                    // beside it in column 2.
                    foreach (var weapon in weapons)
                    {
                        board.RowDefinitions.Add(new() { Height = GridLength.Auto });
                        PlaceLoadoutTile(board, LoadoutTile(weapon.Item, weapon.Slots, true), row, 0, 2);
                        if (others.TryDequeue(out var side)) PlaceLoadoutTile(board, LoadoutTile(side.Item, side.Slots, false), row, 2);
                        row++;
                    }
                    // Remaining entries fill rows three at a time. With 2 weapons and 5 others,
                    // rows 0 and 1 hold a weapon plus one other each, and row 2 holds the last
                    // three.
                    while (others.Count > 0)
                    {
                        board.RowDefinitions.Add(new() { Height = GridLength.Auto });
                        for (var column = 0; column < 3 && others.TryDequeue(out var entry); column++)
                            PlaceLoadoutTile(board, LoadoutTile(entry.Item, entry.Slots, false), row, column);
                        row++;
                    }
                    stack.Children.Add(board);
                    var notes = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                    notes.Children.Add(EconomyVisuals.Label("来源方案：" + candidate.Name + "\n上游整套参考价 " + Money(candidate.TotalCost), true, 14));
                    // Adds a warning when any item is not bought on the market, since then the
                    // budget is checked against the upstream set price rather than an actual
                    // purchase cost.
                    if (EconomyCalculations.HasNonMarketAcquisition(candidate))
                        notes.Children.Add(EconomyVisuals.Label("含兑换或未知获取方式，完整增购成本待核对。预算按上游整套参考价筛选。", true, 14));
                    // Lists every non-market item with its note, or a fixed text when no note was
                    // provided.
                    foreach (var item in candidate.Items.Where(i => i.Acquisition != "market"))
                        notes.Children.Add(EconomyVisuals.Label(item.Name + " · " + (item.AcquisitionNote ?? "上游未提供可确认的条件说明"), true, 14));
                    stack.Children.Add(new Expander { Header = "价格与获取说明", Content = notes, Foreground = EconomyVisuals.Muted, FontSize = 14, Margin = new Thickness(16, 2, 16, 13) });
                }
                LoadoutCards.Children.Add(card);
            }
        }
        finally { _rendering = false; }
    }
    /// <summary>
    /// Builds the cost and readiness summary for one candidate. The cost is the additional purchase
    /// after owned items. The readiness total turns green once it reaches the tier threshold. A
    /// meter and a caption show the surplus or shortfall against that threshold.
    /// </summary>
    private FrameworkElement LoadoutSummary(LoadoutCandidate candidate)
    {
        var threshold = ReadinessTiers.Thresholds[_lv];
        // Surplus against the threshold. Readiness 130,000 against a threshold of 120,000 gives
        // +10,000 and the met style, while 110,000 gives a shortfall of 10,000.
        var surplus = candidate.TotalReadiness - threshold;
        var summary = new Grid { Margin = new Thickness(16, 1, 16, 0) };
        summary.ColumnDefinitions.Add(new());
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.RowDefinitions.Add(new() { Height = GridLength.Auto });
        summary.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var cost = new StackPanel();
        cost.Children.Add(EconomyVisuals.Label(EconomyCalculations.HasNonMarketAcquisition(candidate) ? "整套参考价 · 成本待核对" : "预计增购", true, 14));
        var purchase = EconomyVisuals.Label(Money(EconomyCalculations.AdditionalPurchase(candidate, _owned.Select(p => new OwnedQuantity(p.Key, p.Value)))), false, 30);
        purchase.FontWeight = FontWeights.SemiBold;
        purchase.Margin = new Thickness(0, 2, 0, 0);
        cost.Children.Add(purchase);
        summary.Children.Add(cost);
        var readiness = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 0, 3) };
        var caption = EconomyVisuals.Label("估算战备", true, 14);
        caption.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        readiness.Children.Add(caption);
        var total = EconomyVisuals.Label(Money(candidate.TotalReadiness), false, 22);
        total.Foreground = surplus >= 0 ? EconomyVisuals.Green : EconomyVisuals.Warning;
        total.FontWeight = FontWeights.SemiBold;
        total.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        total.Margin = new Thickness(0, 4, 0, 0);
        readiness.Children.Add(total);
        Grid.SetColumn(readiness, 1);
        summary.Children.Add(readiness);
        var meter = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        meter.Children.Add(new LoadoutReadinessMeter(candidate.TotalReadiness, threshold) { Height = 12, ToolTip = "估算战备 " + Money(candidate.TotalReadiness) + " / 门槛 " + Money(threshold) });
        var scale = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // The threshold is shown in units of ten thousand with up to two decimals.
        scale.Children.Add(EconomyVisuals.Label($"门槛 {threshold / 10000:0.##}万", true, 14));
        var gap = EconomyVisuals.Label(surplus >= 0 ? "✓ 已达标  +" + Money(surplus) : "差 " + Money(-surplus), false, 14);
        gap.Foreground = surplus >= 0 ? EconomyVisuals.Green : EconomyVisuals.Warning;
        gap.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        scale.Children.Add(gap);
        meter.Children.Add(scale);
        Grid.SetRow(meter, 1);
        Grid.SetColumnSpan(meter, 2);
        summary.Children.Add(meter);
        return summary;
    }
    /// <summary>
    /// Slot names that put a tile on the two-column weapon row.
    /// </summary>
    private static bool IsLoadoutWeaponSlot(string slot) => slot is "枪1" or "枪2" or "手枪";
    private static void PlaceLoadoutTile(Grid board, FrameworkElement tile, int row, int column, int span = 1)
    {
        Grid.SetRow(tile, row);
        Grid.SetColumn(tile, column);
        Grid.SetColumnSpan(tile, span);
        board.Children.Add(tile);
    }
    /// <summary>
    /// Builds one item tile. A market item counts as covered when its owned quantity is at least
    /// the required quantity, which changes the border and price colors. Market items get an owned
    /// checkbox and other items get an acquisition note.
    /// </summary>
    private Border LoadoutTile(LoadoutItem item, string slots, bool weapon)
    {
        var covered = item.Acquisition == "market" && _owned.GetValueOrDefault(item.Id) >= item.Quantity;
        var content = new Grid();
        var tile = new Border
        {
            Child = content,
            Background = EconomyVisuals.Brush("#EDF3EF"),
            BorderBrush = covered ? EconomyVisuals.Brush("#DFE7E1") : EconomyVisuals.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(3),
            Padding = new Thickness(10),
            ToolTip = $"{item.Name} ×{item.Quantity}\n{slots}\n单价 {Money(item.Price)}"
        };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var name = EconomyVisuals.Label(item.Name + (item.Quantity > 1 ? $" ×{item.Quantity}" : ""), false, weapon ? 18 : 16);
        name.FontWeight = FontWeights.Bold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.TextWrapping = TextWrapping.Wrap;
        name.LineHeight = weapon ? 24 : 22;
        name.MinHeight = name.MaxHeight = weapon ? 48 : 44;
        name.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(name);
        var footer = new WrapPanel();
        // The price shown is the line total, unit price times quantity.
        var price = EconomyVisuals.Label(Money(item.Price * item.Quantity), false, 16);
        price.FontWeight = FontWeights.SemiBold;
        price.Foreground = covered ? EconomyVisuals.Green : EconomyVisuals.Warning;
        price.Margin = new Thickness(0, 0, 12, 0);
        footer.Children.Add(price);
        if (item.Acquisition == "market")
        {
            var owned = new CheckBox { Content = "已有", Tag = item.Name, Style = (Style)FindResource("EconomyCheck"), IsChecked = covered, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(owned, "已拥有 " + item.Name + " ×" + item.Quantity);
            owned.ToolTip = $"已有 {item.Name} ×{item.Quantity}，从预计增购中扣除";
            // Checking sets the owned quantity for the item id to this tile's quantity. Because
            // _owned is keyed by id, this applies to the same item in every candidate.
            owned.Checked += (_, _) => { _owned[item.Id] = item.Quantity; RenderLoadouts(); };
            owned.Unchecked += (_, _) => { _owned.Remove(item.Id); RenderLoadouts(); };
            footer.Children.Add(owned);
        }
        else
        {
            var note = EconomyVisuals.Label(item.Acquisition == "exchange" ? "兑换待核对" : "获取未知", false, 10);
            note.Foreground = EconomyVisuals.Warning;
            note.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(note);
        }
        Grid.SetRow(footer, 1);
        content.Children.Add(footer);
        return tile;
    }
    /// <summary>
    /// Renders the manufacture cards. When the catalog carries separate ManufactureRules, the
    /// market-priced view handles everything. Otherwise the catalog itself supplies the recipes,
    /// and each of the four stations shows its top recipe from
    /// EconomyCalculations.ManufactureTopOne.
    /// </summary>
    private void RenderManufacture()
    {
        if (!_ready) return;
        ManufactureCards.Children.Clear();
        // After the branch below returns for non-null ManufactureRules, rules equals _catalog for
        // the rest of this method and may be null.
        var rules = _catalog?.ManufactureRules ?? _catalog;
        if (_catalog?.ManufactureRules is not null)
        {
            RenderMarketManufacture(rules);
            return;
        }
        ManufactureHeading.Text = "四个工位，现在做什么";
        ManufactureHint.Text = "各推荐 1 项";
        ManufactureSort.IsEnabled = true;
        ManufactureSort.ToolTip = null;
        ManufactureFootnote.Text = "材料、费用完整且规则已核验后推荐 · 点击查看明细";
        // The level comes from the selected item's tag, defaulting to 3. An hours tag of 0 means
        // no duration limit.
        int level = (FacilityLevel.SelectedItem as ComboBoxItem)?.Tag is string lt ? int.Parse(lt) : 3;
        // Sorting is per hour unless the selected tag is exactly "batch".
        bool byHour = (ManufactureSort.SelectedItem as ComboBoxItem)?.Tag is not ("batch");
        int hours = (ManufactureHours.SelectedItem as ComboBoxItem)?.Tag is string ht ? int.Parse(ht) : 0;
        (string id, string name)[] stations = [("tech", "技术中心"), ("workbench", "工作台"), ("pharmacy", "制药台"), ("armory", "防具台")];
        foreach (var (id, name) in stations)
        {
            // With a limit of 2 hours, a recipe is kept only if its duration at this level is at
            // most 7,200 seconds. Recipes with no duration for this level are dropped whenever a
            // limit is set.
            var available = rules?.Recipes.Where(r => hours == 0 || r.DurationsByLevel.TryGetValue(level, out var s) && s <= hours * 3600) ?? Array.Empty<ManufactureRecipe>();
            var stationRecipes = available.Where(r => r.Station == id).ToArray();
            var best = _prices is null ? null : EconomyCalculations.ManufactureTopOne(available, id, level, _prices, byHour);
            var (card, stack) = EconomyVisuals.Card(name, best is null && stationRecipes.Length > 0 ? $"{stationRecipes.Length} 条真实配方" : best is null || best.Net <= 0 ? "暂不推荐" : "已核验推荐");
            // No computable best but recipes exist: lists up to three by required level and then
            // output name, with a button that opens all of the station's recipes. rules is
            // non-null here because stationRecipes is only non-empty when rules is.
            if (best is null && stationRecipes.Length > 0)
            {
                var knownItems = rules.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
                foreach (var recipe in stationRecipes.OrderBy(r => r.RequiredLevel).ThenBy(r => knownItems[r.OutputId].Name, StringComparer.CurrentCulture).Take(3))
                {
                    var item = knownItems[recipe.OutputId];
                    // Seconds are converted to hours with up to two decimals, so 5,400 seconds
                    // shows as 1.5.
                    var duration = recipe.DurationsByLevel.TryGetValue(level, out var seconds) ? $"当前等级 {(decimal)seconds / 3600:0.##} 小时" : $"需要工位 {recipe.RequiredLevel} 级";
                    var row = new StackPanel { Margin = new Thickness(14, 12, 14, 0) };
                    row.Children.Add(EconomyVisuals.Label($"{item.Name} ×{recipe.OutputQuantity}", false, 12));
                    row.Children.Add(EconomyVisuals.Label(duration, true, 14));
                    row.Children.Add(EconomyVisuals.Label(string.Join("、", recipe.Materials.Select(m => $"{knownItems[m.ItemId].Name}×{m.Quantity}")), true, 14));
                    stack.Children.Add(row);
                }
                var note = EconomyVisuals.Label("规则或报价不足，暂不计算净收益。", true, 14);
                note.Margin = new Thickness(14, 13, 14, 10);
                stack.Children.Add(note);
                var all = Action($"查看全部 {stationRecipes.Length} 条配方", () => ShowDetail(new EconomyDetailWindow(name, stationRecipes, rules, level, null, null, true) { Owner = Window.GetWindow(this) }));
                all.Margin = new Thickness(14, 0, 14, 14);
                stack.Children.Add(all);
            }
            else if (best is null)
            {
                var empty = EconomyVisuals.Label("暂无可计算方案 · 费用或规则待核验", true, 12);
                empty.Margin = new Thickness(14, 25, 14, 25);
                stack.Children.Add(empty);
            }
            else if (best.Net <= 0)
            {
                var empty = EconomyVisuals.Label("当前条件下不建议制造", true, 12);
                empty.Margin = new Thickness(14, 25, 14, 25);
                stack.Children.Add(empty);
            }
            else
            {
                // Only reached with a best result, and best is non-null only when prices exist.
                // The detail text shows each material's quote, quantity, line cost and observation
                // time.
                var item = rules!.Items.First(i => i.Id == best.Recipe.OutputId);
                var materialRows = string.Join("\n", best.Recipe.Materials.Select(m =>
                {
                    var materialItem = rules.Items.First(i => i.Id == m.ItemId);
                    var quote = _prices!.Latest(m.ItemId);
                    return $"{materialItem.Name} ×{m.Quantity} · {Money(quote.SalePrice)} × {m.Quantity} = {Money(quote.SalePrice * m.Quantity)} · {quote.ObservedAt.ToLocalTime():MM-dd HH:mm}";
                }));
                stack.Children.Add(EconomyVisuals.Recommendation(this, item, $"制造 {(decimal)best.DurationSeconds / 3600:0.##} 小时 · {best.Recipe.OutputQuantity} {item.Unit}／批", byHour ? "每小时净收益" : "每批净收益", EconomyVisuals.Signed(byHour ? best.NetPerHour : best.Net), () => OpenItem(item.Id, $"产出 {_prices!.Latest(item.Id).SalePrice:N0} × {best.Recipe.OutputQuantity} = {Money(best.Gross)}\n出售费用 {TradingFeePercent}% · {Money(best.SaleFee)}\n材料机会成本 {Money(best.MaterialCost)}\n{materialRows}\n制造额外费用 {Money(best.AdditionalFee)}\n净收益 {Money(best.Net)}\n每小时 {best.NetPerHour:N2}\n工位实际等级 {level} · 制造 {(decimal)best.DurationSeconds / 3600:0.##} 小时")));
            }
            ManufactureCards.Children.Add(card);
        }
    }

    /// <summary>
    /// Market-priced manufacturing view. MarketManufacturePrices calculates each recipe that passes
    /// the duration limit. Results for each station are ranked by hourly or batch net, with ties
    /// broken by recipe id in ordinal order. The best one is shown with notes, or up to three
    /// recipes with the reason they cannot be calculated.
    /// </summary>
    private void RenderMarketManufacture(EconomyCatalog rules)
    {
        var level = (FacilityLevel.SelectedItem as ComboBoxItem)?.Tag is string levelTag ? int.Parse(levelTag) : 3;
        bool byHour = (ManufactureSort.SelectedItem as ComboBoxItem)?.Tag is not "batch";
        int hours = (ManufactureHours.SelectedItem as ComboBoxItem)?.Tag is string hourTag ? int.Parse(hourTag) : 0;
        // Without a price batch there is no calculator, so no results are produced and the
        // fallback reasons come from the null branch below.
        var calculator = _prices is null ? null : new MarketManufacturePrices(rules, _catalog!, _prices, PublicMilitarySupplyPrices.TryLoad(), PublicManufacturePricingSupport.TryLoad(), _catalog!.ManufactureReferences);
        var recipes = rules.Recipes.Where(r => hours == 0 || r.DurationsByLevel.TryGetValue(level, out var seconds) && seconds <= hours * 3600).ToArray();
        // OfType drops the recipes where Calculate returned null, so results holds only recipes
        // that could be calculated.
        var results = recipes.Select(r => calculator?.Calculate(r, level)).OfType<MarketManufactureResult>().ToArray();
        ManufactureHeading.Text = "四个工位，现在做什么";
        ManufactureHint.Text = $"市场价估算 · {results.Length}/{recipes.Length} 条可计算";
        ManufactureSort.IsEnabled = true;
        ManufactureSort.ToolTip = "材料按市场采购或军需兑换成本，物资兑换按材料现价除以兑换产量，扣除产物出售手续费；报价来源及费用说明见明细。";
        ManufactureFootnote.Text = "军需材料按购买或兑换成本 · 个别产物采用单独标明的公开行情 · 解锁与限购见明细";
        var sourceItems = rules.Items.ToDictionary(i => i.Id, StringComparer.Ordinal);
        (string Id, string Name)[] stations = [("tech", "技术中心"), ("workbench", "工作台"), ("pharmacy", "制药台"), ("armory", "防具台")];
        foreach (var (id, name) in stations)
        {
            var stationRecipes = recipes.Where(r => r.Station == id).ToArray();
            var topResults = results.Where(r => r.Recipe.Station == id).OrderByDescending(r => byHour ? r.NetPerHour : r.Net).ThenBy(r => r.Recipe.Id, StringComparer.Ordinal).ToArray();
            var (card, stack) = EconomyVisuals.Card(name, $"{topResults.Length}/{stationRecipes.Length} 条可计算");
            // The first ranked result is the station's recommendation. A negative batch net draws
            // it with the warning brush.
            if (topResults.FirstOrDefault() is { } best)
            {
                stack.Children.Add(EconomyVisuals.Recommendation(this, best.Output, $"制造 {(decimal)best.DurationSeconds / 3600:0.##} 小时 · {best.Recipe.OutputQuantity} {best.Output.Unit}／批", byHour ? "每小时市场价净收益" : "每批市场价净收益", EconomyVisuals.Signed(byHour ? best.NetPerHour : best.Net), () => ShowDetail(new EconomyDetailWindow(best.Output.Name, [best.Recipe], rules, level, _catalog, _prices, byHour) { Owner = Window.GetWindow(this) }), best.Net < 0 ? EconomyVisuals.Warning : null));
                if (best.OutputReference is { } outputReference)
                {
                    var source = EconomyVisuals.Label($"产出采用公开行情 · {outputReference.ObservedAt.ToLocalTime():MM-dd HH:mm}", true, 14);
                    source.Margin = new Thickness(14, 0, 14, 8);
                    stack.Children.Add(source);
                }
                // Shown when the top-ranked result's batch net is zero or negative.
                if (best.Net <= 0)
                {
                    var unprofitable = EconomyVisuals.Label("当前可计算配方均不盈利", true, 14);
                    unprofitable.Margin = new Thickness(14, 0, 14, 8);
                    stack.Children.Add(unprofitable);
                }
                var note = EconomyVisuals.Label(best.ExcludesAdditionalFee ? "未含额外制造费用 · 在可计算配方中排序" : "已扣额外制造费用 · 在可计算配方中排序", true, 14);
                note.Margin = new Thickness(14, 0, 14, 12);
                stack.Children.Add(note);
            }
            else
            {
                // With nothing calculable, lists up to three recipes by required level and output
                // name. The reason comes from the calculator, or says quotes are not loaded when
                // there is no calculator.
                foreach (var recipe in stationRecipes.OrderBy(r => r.RequiredLevel).ThenBy(r => sourceItems[r.OutputId].Name, StringComparer.CurrentCulture).Take(3))
                {
                    var row = new StackPanel { Margin = new Thickness(14, 12, 14, 0) };
                    row.Children.Add(EconomyVisuals.Label($"{sourceItems[recipe.OutputId].Name} ×{recipe.OutputQuantity}", false, 12));
                    row.Children.Add(EconomyVisuals.Label(calculator?.UnavailableReason(recipe, level) ?? "尚未加载有效市场报价", true, 14));
                    stack.Children.Add(row);
                }
                var empty = EconomyVisuals.Label("报价齐全后按市场价计算净收益；未含额外制造费用。", true, 14);
                empty.Margin = new Thickness(14, 12, 14, 12);
                stack.Children.Add(empty);
            }
            // The view-all button appears whenever the station has any recipe within the duration
            // limit, whether or not a recommendation exists.
            if (stationRecipes.Length > 0)
            {
                var all = Action($"查看全部 {stationRecipes.Length} 条配方", () => ShowDetail(new EconomyDetailWindow(name, stationRecipes, rules, level, _catalog, _prices, byHour) { Owner = Window.GetWindow(this) }));
                all.Margin = new Thickness(14, 0, 14, 14);
                stack.Children.Add(all);
            }
            ManufactureCards.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds the multi-line breakdown for one market-priced result: gross output value, output
    /// quote source, sale fee, one line per material, total material cost, any additional fee, and
    /// batch and hourly net. Anything after "?" is removed from a public reference URL before it is
    /// shown.
    /// </summary>
    internal static string MarketManufactureCalculationText(MarketManufactureResult result) =>
        $"产出市场单价 {Money(result.OutputQuote.SalePrice)} × {result.Recipe.OutputQuantity} = {Money(result.Gross)}\n" +
        $"产出报价：{(result.OutputReference is { } reference ? $"公开行情 · {reference.SourceUrl.Split('?')[0]} · 有效至 {reference.ExpiresAt.ToLocalTime():MM-dd HH:mm}" : "服务器签名价格")} · {result.OutputQuote.ObservedAt.ToLocalTime():MM-dd HH:mm}\n" +
        $"出售手续费 {TradingFeePercent}% · {Money(result.SaleFee)}\n" +
        string.Join("\n", result.Materials.Select(MaterialCostText)) +
        $"\n材料成本合计 {CostMoney(result.MaterialCost)}\n" +
        $"{(result.AdditionalFee is { } fee ? "额外制造费用 " + Money(fee) : "未含额外制造费用（来源未提供）")}" +
        $"\n每批市场价净收益 {CostMoney(result.Net)}\n每小时市场价净收益 {result.NetPerHour:N2}\n制造时长 {(decimal)result.DurationSeconds / 3600:0.##} 小时";

    /// <summary>
    /// Whole amounts use Money, and fractional amounts keep two decimals in the current culture's
    /// N2 format, so 1234 shows as "1,234" and 12.5 as "12.50" in an English culture.
    /// </summary>
    private static string CostMoney(decimal value) => value == decimal.Truncate(value) ? Money(value) : value.ToString("N2");

    /// <summary>
    /// Describes one material's cost. An exchange material lists its rule, batch cost spread over
    /// the output quantity, and its own materials recursively with extra indentation. A military
    /// supply material lists its department, unlock level and purchase limit. Any other material
    /// shows its market quote time.
    /// </summary>
    private static string MaterialCostText(ManufactureMaterialPrice material)
    {
        var ordinary = $"{CostMoney(material.UnitPrice)}／{material.Item.Unit} × {material.Quantity} = {CostMoney(material.Cost)}";
        if (material.Exchange is { } refined)
            return $"{material.Item.Name}：军需物资兑换单件成本 {ordinary}\n  {refined.Rule.Department} · {refined.Rule.UnlockLevel} 级解锁 · 每次获得 {refined.Rule.OutputQuantity} 件" +
                   $" · 每 {(decimal)refined.Rule.RefreshSeconds / 3600:0.##} 小时限兑 {refined.Rule.LimitPerRefresh} 次" +
                   $"\n  兑换一批成本 {CostMoney(refined.BatchCost)} ÷ {refined.Rule.OutputQuantity} = {CostMoney(refined.UnitPrice)}／件（按用量分摊，余量留存）\n" +
                   string.Join("\n", refined.Materials.Select(m => "  " + MaterialCostText(m))) +
                   $"\n  规则核对 {refined.Rule.CheckedAt.ToLocalTime():yyyy-MM-dd HH:mm} · {refined.Rule.SourceUrl}";
        // A limit of 0 shows as no purchase limit. Otherwise the refresh interval is converted to
        // hours, so 86,400 seconds shows as 24.
        return material.MilitarySupply is { } military
            ? $"{material.Item.Name}：军需兑换单价 {ordinary}\n  {military.Department} · {military.UnlockLevel} 级解锁 · "
                + (military.LimitPerRefresh == 0 ? "不限购" : $"每 {(decimal)military.RefreshSeconds / 3600:0.##} 小时限购 {military.LimitPerRefresh} {material.Item.Unit}")
                + $"\n  价格核对 {military.CheckedAt.ToLocalTime():yyyy-MM-dd HH:mm} · {military.SourceUrl}"
            : $"{material.Item.Name}：市场单价 {ordinary} · {material.Quote.ObservedAt.ToLocalTime():MM-dd HH:mm}";
    }
    /// <summary>
    /// Renders one card per ammo pack with its top option by nominal value from
    /// EconomyCalculations.PackTopOne, plus the option count and a button that opens the full
    /// candidate list.
    /// </summary>
    private void RenderPacks()
    {
        if (!_ready) return;
        PackCards.Children.Clear();
        // The property pattern treats a null and an empty pack array the same and shows the empty
        // panel for both.
        PacksEmpty.Visibility = _catalog is null || _catalog.Packs is not { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        if (_catalog is null) return;
        foreach (var pack in _catalog.Packs)
        {
            var best = _prices is null ? null : EconomyCalculations.PackTopOne(pack, _prices);
            var (card, stack) = EconomyVisuals.Card(pack.Name, best is null ? "规则待核验" : "TOP 1");
            if (best is null)
            {
                var empty = EconomyVisuals.Label("规则或报价不足 · 暂不推荐", true, 12);
                empty.Margin = new Thickness(14, 21, 14, 18);
                stack.Children.Add(empty);
            }
            else
            {
                var item = _catalog.Items.First(i => i.Id == best.Option.ItemId);
                // The nominal value is the unit price times the option quantity, with no pack cost
                // or sale fee subtracted, as the detail text states.
                stack.Children.Add(EconomyVisuals.Recommendation(this, item, $"{best.Option.Quantity} {item.Unit} · 单价 {Money(best.UnitPrice)}", "名义选择价值", Money(best.ChoiceValue), () => OpenItem(item.Id, $"原始单价 {Money(best.UnitPrice)} × {best.Option.Quantity} = {Money(best.ChoiceValue)}\n未扣包成本或出售费用。\n{pack.Region} · {pack.Season} · {pack.Version}")));
            }
            var details = new Grid { Margin = new Thickness(14, 0, 14, 12) };
            details.ColumnDefinitions.Add(new());
            details.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var count = EconomyVisuals.Label($"{pack.Options.Length} 个候选", true, 14);
            count.VerticalAlignment = VerticalAlignment.Center;
            details.Children.Add(count);
            var all = Action("查看候选", () => OpenPack(pack));
            all.Margin = new Thickness(0);
            Grid.SetColumn(all, 1);
            details.Children.Add(all);
            stack.Children.Add(details);
            PackCards.Children.Add(card);
        }
    }
    /// <summary>
    /// Opens a pack's candidates. In replay mode it also passes the source mode text.
    /// </summary>
    private void OpenPack(AmmoPack pack)
    {
        if (_disposed || _catalog is null) return;
        var detail = new EconomyDetailWindow(pack, _catalog, _prices, IsHistoryReplay ? SourceModeText.Text : null) { Owner = Window.GetWindow(this) };
        ShowDetail(detail);
    }
    /// <summary>
    /// Registers the window in _details so refreshes and account clears reach it, then shows it
    /// modally. ShowDialog blocks until it closes. Both the Closed handler and the finally block
    /// invalidate its account data and unregister it.
    /// </summary>
    private void ShowDetail(EconomyDetailWindow detail)
    {
        _details.Add(detail);
        detail.Closed += (_, _) => { detail.InvalidateAccountData(); _details.Remove(detail); };
        try { detail.ShowDialog(); } finally { detail.InvalidateAccountData(); _details.Remove(detail); }
    }
    private readonly HashSet<EconomyDetailWindow> _details = [];
    /// <summary>
    /// The button tag holds a signed group page step. RenderLoadouts clamps it to the valid range.
    /// </summary>
    private void LoadoutPage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string delta })
        {
            _loadoutGroupPage += int.Parse(delta);
            RenderLoadouts();
        }
    }
    /// <summary>
    /// Creates a styled button that runs the given callback on click, optionally disabled.
    /// </summary>
    private Button Action(string label, Action action, bool enabled = true)
    {
        var button = new Button { Content = label, Style = (Style)FindResource("EconomyButton"), IsEnabled = enabled };
        button.Click += (_, _) => action();
        return button;
    }
    private bool IsHistoryReplay => _client.Mode == EconomySourceMode.OfflineHistoryReplay;
    private bool IsCurrentPrices => _client.Mode == EconomySourceMode.SignedCurrentPrices;
    private readonly IEconomySource _client;
    /// <summary>
    /// Returns the signed-in account or null. It is called again after each await to detect a
    /// sign-out or account switch during the await.
    /// </summary>
    private readonly Func<string?> _account;
    private readonly string _cacheRoot;
    private readonly EconomyCacheFileSystem _cacheFiles;
    /// <summary>
    /// Null until a refresh succeeds, and reset by ClearAccountData. Most render paths show an
    /// empty state while it is null.
    /// </summary>
    private EconomyCatalog? _catalog;
    private HistoricalPrices? _prices;
    private string? _activeAccount;
    private bool _historySecurityDenied;
    /// <summary>
    /// Bumped by ClearAccountData. A refresh that captured an older value drops its result and
    /// leaves the refresh button alone.
    /// </summary>
    private long _marketGeneration;
    /// <summary>
    /// Set only after an online loadout read succeeds for the current account. Cached snapshots are
    /// not loaded until it is set, and the first write in a session wipes the account's older
    /// snapshots.
    /// </summary>
    private bool _loadoutAuthorizationConfirmed;
    /// <summary>
    /// Exists only in current-prices mode, where each quote has its own expiry.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer? _currentQuoteTimer;
    /// <summary>
    /// Earliest quote expiry still in the future. The timer re-renders once it passes.
    /// </summary>
    private DateTimeOffset? _nextQuoteExpiry;
    /// <summary>
    /// Public constructor for the concrete client, using the default cache file system and no
    /// per-item history source.
    /// </summary>
    public EconomyShell(EconomyClient client, Func<string?> account, string cacheRoot) : this(client, account, cacheRoot, new EconomyCacheFileSystem()) { }
    internal EconomyShell(EconomyClient client, Func<string?> account, string cacheRoot, EconomyCacheFileSystem cacheFiles) : this(client, account, cacheRoot, cacheFiles, null) { }
    internal static EconomyShell FromSource(IEconomySource source, Func<string?> account, string cacheRoot, IItemPriceHistorySource? itemHistory = null) => new(source, account, cacheRoot, new EconomyCacheFileSystem(), itemHistory);
    /// <summary>
    /// Setup order matters. The revocation marker is checked before any rendering. Preferences load
    /// before the sort label is changed. Tier buttons exist before RenderLoadouts walks them.
    /// _ready is set only after the controls are prepared, so change handlers raised during setup
    /// are ignored.
    /// </summary>
    private EconomyShell(IEconomySource client, Func<string?> account, string cacheRoot, EconomyCacheFileSystem cacheFiles, IItemPriceHistorySource? itemHistory = null)
    {
        _client = client;
        _account = account;
        _cacheRoot = cacheRoot;
        _cacheFiles = cacheFiles;
        _activeAccount = account();
        _itemHistorySource = itemHistory;
        _accessDenied = _activeAccount is not null && CachedAccountRevoked(_activeAccount);
        InitializeComponent();
        CategoryChoice.Items.Add("全部分类");
        CategoryChoice.SelectedIndex = 0;
        FacilityLevel.SelectedIndex = 2;
        ManufactureSort.SelectedIndex = 0;
        ManufactureHours.SelectedIndex = 0;
        ReadPreferences();
        // With a history source, the change sort only ranks rows whose history has been read, so
        // the fourth sort option is relabelled and given a tooltip.
        if (itemHistory is not null && MarketSort.Items[3] is ComboBoxItem change)
        { change.Content = "24h 涨幅（已读取）"; change.ToolTip = "仅比较已读取历史的物品，其余排在后面；翻页后可重新选择排序。"; }
        foreach (var (lv, threshold) in ReadinessTiers.Thresholds)
        {
            var content = new StackPanel();
            var label = new TextBlock { Text = $"{threshold / 10000:0.##}万", FontSize = 19, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // Binds the label's color to the enclosing ToggleButton's Foreground, so the tier
            // style's checked and unchecked colors reach the text.
            label.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ToggleButton), 1) });
            content.Children.Add(label);
            var button = new ToggleButton { Content = content, Tag = lv, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(6, 8, 6, 9), Style = (Style)FindResource("EconomyTier"), ToolTip = $"战备门槛 {threshold:N0}" };
            // Shows any snapshot already held for the new tier first, then reads it from the
            // server.
            button.Click += async (_, _) => { _lv = (int)button.Tag; RenderLoadouts(); await ReadLoadoutsAsync(); };
            TierButtons.Children.Add(button);
        }
        if (IsHistoryReplay)
        {
            SourceModeText.Text = "离线历史测试 · 非实时";
            RefreshButton.Content = "重载历史批次";
            RefreshButton.ToolTip = "重新校验并读取指定真实历史文件；不请求经济 HTTP 或 V4";
            TierButtons.IsEnabled = false;
            BudgetText.IsEnabled = false;
        }
        DataStatus.Text = _activeAccount is null ? "请登录后查看价格行情。" : "正在准备价格行情。";
        _ready = true;
        RenderMarket();
        RebuildCategoryChips();
        RenderManufacture();
        RenderPacks();
        RenderLoadouts();
        if (IsCurrentPrices)
        {
            // Checks every second, but acts only after the earliest expiry has passed. It then
            // re-renders the market and manufacturing, refreshes open detail windows and schedules
            // the next expiry. With expiries at :05 and :20, the first tick after :05 re-renders
            // and the next expiry becomes :20.
            _currentQuoteTimer = new() { Interval = TimeSpan.FromSeconds(1) }; _currentQuoteTimer.Tick += (_, _) =>
            {
                if (!_nextQuoteExpiry.HasValue || _nextQuoteExpiry.Value > DateTimeOffset.UtcNow) return;
                RenderMarket(); RenderManufacture();
                foreach (var detail in _details.ToArray()) detail.RefreshCurrentQuoteValidity();
                ScheduleQuoteExpiry();
            }; _currentQuoteTimer.Start();
        }
    }
    /// <summary>
    /// Earliest quote expiry after the current time, or null when no batch is loaded.
    /// </summary>
    private void ScheduleQuoteExpiry() => _nextQuoteExpiry = _prices?.Batch.Quotes.Select(q => q.ExpiresAt).Where(expiry => expiry > DateTimeOffset.UtcNow).Min();
    /// <summary>
    /// Does nothing if the account is unchanged under ordinal comparison. On a sign-out outside
    /// replay mode, the previous account's cache is revoked. The new account starts with the
    /// security flag cleared, access denial read from its marker, all data cleared, and its own
    /// preferences loaded.
    /// </summary>
    public void AccountChanged()
    {
        var current = _account();
        if (StringComparer.Ordinal.Equals(_activeAccount, current)) return;
        if (!IsHistoryReplay && current is null && _activeAccount is not null) RevokeCachedAccount(_activeAccount);
        _activeAccount = current;
        _historySecurityDenied = false;
        _accessDenied = current is not null && CachedAccountRevoked(current);
        ClearAccountData();
        ReadPreferences();
    }
    /// <summary>
    /// Called on authorization failure. It denies access, revokes the account's cache outside
    /// replay mode, clears all account data and shows the expiry message on both status lines.
    /// </summary>
    public void SecurityInvalidated()
    {
        _accessDenied = true;
        _historySecurityDenied = true;
        if (!IsHistoryReplay && _activeAccount is not null) RevokeCachedAccount(_activeAccount);
        ClearAccountData();
        DataStatus.Text = "经济服务授权已失效，请重新登录或确认设备授权。";
        LoadoutStatus.Text = DataStatus.Text;
    }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 account string, 64 characters. Cache and preference file
    /// names therefore never contain the raw account.
    /// </summary>
    private string AccountCacheKey(string account) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).ToLowerInvariant();
    /// <summary>
    /// One snapshot file per account and tier, such as "&lt;key&gt;-&lt;tier&gt;.json".
    /// </summary>
    private string SnapshotPath(string account, int lv) =>
        Path.Combine(_cacheRoot, $"{AccountCacheKey(account)}-{lv}.json");
    private string RevocationPath(string account) => Path.Combine(_cacheRoot, AccountCacheKey(account) + ".revoked");
    /// <summary>
    /// Writes the revocation marker on a best-effort basis, ignoring IO and permission errors, and
    /// then deletes the account's snapshots, also tolerating failures.
    /// </summary>
    private void RevokeCachedAccount(string account)
    {
        try
        {
            Directory.CreateDirectory(_cacheRoot);
            _cacheFiles.WriteRevocationMarker(RevocationPath(account));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        DeleteCachedSnapshots(account, false);
    }
    /// <summary>
    /// Checks for the marker by trying to open it. A missing file or folder means not revoked. Any
    /// other IO or permission error counts as revoked, so an unreadable marker still blocks cached
    /// data.
    /// </summary>
    private bool CachedAccountRevoked(string account)
    {
        try { using var _ = File.OpenRead(RevocationPath(account)); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
    /// <summary>
    /// Deletes each tier's snapshot plus leftover "&lt;snapshot&gt;.&lt;id&gt;.tmp" files from
    /// interrupted writes. With requireSuccess true, IO and permission errors propagate so the
    /// caller can stop before writing.
    /// </summary>
    private void DeleteCachedSnapshots(string account, bool requireSuccess)
    {
        foreach (var level in ReadinessTiers.Thresholds.Keys)
        {
            var path = SnapshotPath(account, level);
            try
            {
                _cacheFiles.DeleteFile(path);
                if (Directory.Exists(_cacheRoot)) foreach (var temporary in Directory.EnumerateFiles(_cacheRoot, Path.GetFileName(path) + ".*.tmp")) _cacheFiles.DeleteFile(temporary);
            }
            catch (IOException) when (!requireSuccess) { }
            catch (UnauthorizedAccessException) when (!requireSuccess) { }
        }
    }
    /// <summary>
    /// Treats HTTP 401 or 403 from either the economy client or the account service as an
    /// authorization failure.
    /// </summary>
    private static bool AuthorizationFailure(Exception error)
        => error is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
        or BrineVel.Auth.ProductAccountException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden };
    /// <summary>
    /// Awaiting Task.WhenAll rethrows only the first exception, so this inspects a task's full
    /// flattened fault list for an authorization failure that might otherwise be hidden.
    /// </summary>
    private static bool AuthorizationDenied(Task? task) => task?.Exception?.Flatten().InnerExceptions.Any(AuthorizationFailure) == true;
    /// <summary>
    /// Drops everything tied to the current account and redraws every page. Bumping the history
    /// round and market generation makes in-flight results discard themselves. Cancelling and
    /// replacing _cancellation stops pending requests while leaving a live token for later work.
    /// Open detail windows are invalidated and forgotten.
    /// </summary>
    private void ClearAccountData()
    {
        ResetItemHistory();
        _loadoutAuthorizationConfirmed = false;
        _marketGeneration++;
        foreach (var detail in _details.ToArray()) detail.InvalidateAccountData();
        _details.Clear();
        _cancellation.Cancel(); _cancellation.Dispose(); _cancellation = new();
        // After dispose the button is left as it is.
        if (!_disposed) ResetRefreshButton();
        _catalog = null;
        _prices = null;
        _nextQuoteExpiry = null;
        _loadouts.Clear();
        _owned.Clear();
        _candidatePage.Clear();
        _loadoutGroupPage = 0;
        _loadoutPreference = "全部";
        _marketCategory = "全部";
        MarketGrid.ItemsSource = null;
        CategoryChoice.Items.Clear();
        CategoryChoice.Items.Add("全部分类");
        CategoryChoice.SelectedIndex = 0;
        DataStatus.Text = _account() is null ? "请登录后查看价格行情。" : "尚未读取该账号的价格行情。";
        DataStatus.ToolTip = null;
        SourceModeText.Text = IsHistoryReplay ? "离线历史测试 · 非实时" : "价格行情 · 等待加载";
        RenderMarket();
        RebuildCategoryChips();
        RenderManufacture();
        RenderPacks();
        RenderLoadouts();
    }
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// Checks for an account change first, which clears the catalog when the account differs. It
    /// then refreshes only when no catalog is loaded.
    /// </summary>
    internal Task RefreshIfNeededAsync()
    {
        AccountChanged();
        return _catalog is not null ? Task.CompletedTask : RefreshAsync();
    }
    private void ResetRefreshButton()
    {
        RefreshButton.IsEnabled = true;
        // The label depends on mode and page, because on the loadout page a refresh only rereads
        // server-cached loadouts.
        RefreshButton.Content = IsHistoryReplay ? "重载历史批次" : _page == "loadout" ? "刷新缓存" : "刷新价格";
        if (!IsHistoryReplay)
            RefreshButton.ToolTip = _page == "loadout" ? "读取服务器已缓存的战备方案，不触发上游计算" : "获取服务器最新价格和报价时间";
    }
    /// <summary>
    /// Loads the catalog and price batch for the signed-in account. A disabled refresh button means
    /// a refresh is already running, which keeps to one refresh at a time. On the loadout page it
    /// only rereads loadouts. Results are applied only if the token, the account and the generation
    /// are all unchanged. Authorization failures invalidate the session, and other failures keep
    /// earlier data and show a status.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed) return;
        AccountChanged();
        var account = _account();
        if (account is null)
        {
            DataStatus.Text = "请登录后查看价格行情。";
            return;
        }
        if (!RefreshButton.IsEnabled) return;
        if (IsHistoryReplay && _historySecurityDenied)
        {
            DataStatus.Text = "所属账号授权已失效，历史批次已清除，请重新登录。";
            return;
        }
        if (_page == "loadout" && !IsHistoryReplay)
        {
            var loadoutGeneration = _marketGeneration;
            RefreshButton.IsEnabled = false;
            RefreshButton.Content = "刷新中…";
            try { await ReadLoadoutsAsync(); }
            finally { if (!_disposed && loadoutGeneration == _marketGeneration) ResetRefreshButton(); }
            return;
        }
        // Replay mode discards the current batch before reloading, so a batch that fails checks is
        // not left on screen.
        if (IsHistoryReplay) ClearAccountData();
        RefreshButton.IsEnabled = false;
        RefreshButton.Content = IsHistoryReplay ? "重载中…" : "刷新中…";
        DataStatus.Text = IsHistoryReplay ? "正在校验历史批次…" : "正在加载价格行情…";
        if (_catalog is null) MarketEmpty.Text = DataStatus.Text;
        // Captured after any clear above, so only a later clear or account change makes this
        // refresh stale.
        var generation = _marketGeneration;
        // Starts a new history round so reads for the previous batch are dropped.
        ResetItemHistory();
        var cancellation = _cancellation!.Token;
        Task<EconomyCatalog>? catalogTask = null;
        Task<HistoricalBatch>? historyTask = null;
        try
        {
            catalogTask = _client.CatalogAsync(account, cancellation);
            historyTask = _client.HistoryAsync(account, null, cancellation);
            // Both requests run at the same time. If either fails, the catch filters below also
            // check both tasks for an authorization fault.
            await Task.WhenAll(catalogTask, historyTask);
            var catalog = await catalogTask;
            var history = new HistoricalPrices(await historyTask);
            // Throws InvalidDataException for a malformed catalog, which the general handler
            // reports without replacing any data.
            ValidateCatalog(catalog);
            // Drops the result if the account changed, a clear happened, or cancellation was
            // requested while waiting.
            if (cancellation.IsCancellationRequested || _account() != account || generation != _marketGeneration) return;
            _catalog = catalog;
            _prices = history;
            // Re-reads the revocation marker, since an earlier sign-out may have written one for
            // this account.
            _accessDenied = CachedAccountRevoked(account);
            if (IsCurrentPrices) ScheduleQuoteExpiry();
            RebuildFineCategories();
            // The displayed cutoff is the newest observation time in the batch, or a no-quotes
            // text for an empty batch.
            var cutoff = history.Batch.Quotes.Length == 0 ? "暂无报价" : history.Batch.Quotes.Max(q => q.ObservedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            DataStatus.Text = (IsHistoryReplay ? "离线历史测试 · 非实时" : "价格行情") + " · 报价时间 " + cutoff;
            DataStatus.ToolTip = "批次 " + history.Batch.BatchId + " · 来源 " + history.Batch.Source;
            SourceModeText.Text = (IsHistoryReplay ? "离线历史测试 · 非实时" : "已留存价格批次") + " · 截止 " + cutoff;
            if (IsCurrentPrices)
            {
                SourceModeText.Text = "服务器当前报价 · 仅展示有效报价";
                DataStatus.Text = "更新于 " + cutoff + " · 暂无历史走势"; DataStatus.ToolTip += " · 历史、制造规则尚待接入 · 配装按档位读取服务器缓存";
                if (_itemHistorySource is not null)
                {
                    SourceModeText.Text = "当前 · 服务器签名报价\n" + _itemHistorySource.SourceLabel;
                    DataStatus.Text = "更新于 " + cutoff + " · 历史按物品读取";
                    DataStatus.ToolTip = $"当前批次 {history.Batch.BatchId} · 来源 {history.Batch.Source} · {_itemHistorySource.SourceLabel} · " + (catalog.ManufactureRules is { } rules ? $"制造：{rules.Recipes.Length}条公开配方，采用市场采购及军需购买／兑换成本，个别产物公开报价单独标明，未含未知额外制造费用 · 配装按档位读取服务器缓存" : "制造规则尚待接入 · 配装按档位读取服务器缓存");
                }
            }
            // Pushes the new batch and catalog to every open detail window before the pages
            // redraw.
            foreach (var detail in _details.ToArray()) detail.UpdateCurrentPrices(history, catalog);
            RenderMarket();
            RenderManufacture();
            RenderPacks();
            if (_page == "loadout") await ReadLoadoutsAsync();
        }
        catch (Exception error) when (AuthorizationFailure(error) || AuthorizationDenied(catalogTask) || AuthorizationDenied(historyTask))
        {
            // Authorization failures invalidate the session only if the account is unchanged and
            // the request was not cancelled.
            if (!cancellation.IsCancellationRequested && _account() == account) SecurityInvalidated();
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Other failures keep the current data. The message depends on replay mode and whether
            // an earlier batch is still shown.
            if (!cancellation.IsCancellationRequested && _account() == account)
                DataStatus.Text = IsHistoryReplay ? "离线历史批次读取或校验失败，未展示未通过校验的数据。" : _prices is null ? "行情数据暂时不可用，请稍后重试。" : "经济服务暂时不可用，保留历史批次 " + _prices.Batch.BatchId + "。";
        }
        finally
        {
            // Skips the reset when a clear happened meanwhile, because ClearAccountData already
            // reset the button for the new state.
            if (!_disposed && generation == _marketGeneration)
                ResetRefreshButton();
        }
    }
    /// <summary>
    /// Rejects a catalog unless its schema version is 1, its rules version is non-blank, it has at
    /// most 100,000 items, and every item has a non-blank id and name with ids unique under ordinal
    /// comparison. It also requires at most 10,000 recipes and 1,000 packs, and every recipe
    /// output, material and pack option must refer to a known item id.
    /// </summary>
    internal static void ValidateCatalog(EconomyCatalog c)
    {
        // All over an empty list is true, so recipes without materials and packs without options
        // pass.
        static bool Known(HashSet<string> ids, IEnumerable<string> referenced) => referenced.All(ids.Contains);
        if (c.SchemaVersion != 1 || string.IsNullOrWhiteSpace(c.RulesVersion)
            || c.Items.Length > 100_000
            || c.Items.Any(i => string.IsNullOrWhiteSpace(i.Id) || string.IsNullOrWhiteSpace(i.Name))
            || c.Items.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != c.Items.Length) throw new InvalidDataException("economy_catalog_invalid");
        var ids = c.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        if (c.Recipes.Length > 10_000 || c.Packs.Length > 1_000 || c.Recipes.Any(r =>
            !ids.Contains(r.OutputId) || !Known(ids, r.Materials.Select(m => m.ItemId))) || c.Packs.Any(p => !Known(ids, p.Options.Select(o => o.ItemId))))
            throw new InvalidDataException("economy_catalog_reference_invalid");
    }
    /// <summary>
    /// Reads the selected tier's loadouts from the server and caches them on disk through a temp
    /// file and a move. On failure it falls back to a stale disk snapshot, but only after an online
    /// read has confirmed authorization in this session and no revocation marker exists.
    /// </summary>
    private async Task ReadLoadoutsAsync()
    {
        if (_disposed) return;
        if (IsHistoryReplay) { _loadouts.Clear(); RenderLoadouts(); return; }
        AccountChanged();
        var account = _account();
        // Captured so that switching tiers during the await stores and renders the result under
        // the tier it was read for.
        var lv = _lv;
        var cancellation = _cancellation!.Token;
        if (account is null) { LoadoutStatus.Text = "请登录后读取自有服务器缓存。"; return; }
        // HashSet.Add fails for a pair already being read, so a second request for the same
        // account and tier returns at once.
        if (!_readingLoadouts.Add((account, lv))) return;
        string? temporary = null;
        try
        {
            var result = await _client.LoadoutsAsync(account, lv, cancellation);
            if (cancellation.IsCancellationRequested || _account() != account) return;
            // A result with no candidates is not saved. Any earlier snapshot for the tier is kept
            // but marked stale.
            if (!result.Groups.Any(g => g.Candidates.Length > 0))
            {
                var previous = _loadouts.TryGetValue(lv, out var kept);
                if (previous) _loadouts[lv] = kept! with { CacheState = "stale" };
                if (_lv == lv) { RenderLoadouts(); LoadoutStatus.Text += previous ? " · 当前档位没有有效新候选，保留上次成功快照" : " · 当前档位暂无有效缓存方案"; }
                return;
            }
            Directory.CreateDirectory(_cacheRoot);
            // Before the first successful write in a session, or whenever a marker exists, all of
            // the account's snapshots are deleted. requireSuccess makes a failed delete abort the
            // write.
            if (!_loadoutAuthorizationConfirmed || CachedAccountRevoked(account)) DeleteCachedSnapshots(account, true);
            Directory.CreateDirectory(_cacheRoot);
            var path = SnapshotPath(account, lv);
            // Written to a uniquely named temp file and then moved over the target, so a reader
            // never sees a partly written snapshot. A leftover temp file matches the pattern
            // DeleteCachedSnapshots removes.
            temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporary, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(result, EconomyJson.Options), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Drops the file without moving it if the account changed during the write.
            if (_account() != account) return;
            File.Move(temporary, path, true);
            // A successful server read removes the revocation marker. The check that follows still
            // refuses the result if the marker could not be removed.
            _cacheFiles.DeleteFile(RevocationPath(account));
            _accessDenied = CachedAccountRevoked(account);
            if (_accessDenied) return;
            _loadoutAuthorizationConfirmed = true;
            _loadouts[lv] = result;
            if (_lv == lv) RenderLoadouts();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (AuthorizationFailure(error))
        { if (!cancellation.IsCancellationRequested && _account() == account) SecurityInvalidated(); }
        catch
        {
            if (!cancellation.IsCancellationRequested && _account() == account)
            {
                // Falls back to the disk snapshot only when nothing is held for the tier and
                // access is not denied. Whatever remains is marked stale, and the status explains
                // whether cached data is blocked or kept.
                _accessDenied |= CachedAccountRevoked(account);
                if (!_loadouts.ContainsKey(lv) && !_accessDenied) LoadCachedSnapshot(account, lv);
                if (_loadouts.TryGetValue(lv, out var kept))
                    _loadouts[lv] = kept with { CacheState = "stale" };
                if (_lv == lv) { RenderLoadouts(); LoadoutStatus.Text = _accessDenied ? "经济服务授权已失效，无法使用此前缓存，请联网确认授权。" : !_loadoutAuthorizationConfirmed ? "请联网确认经济服务授权后再使用缓存方案。" : LoadoutStatus.Text + " · 读取失败，保留旧快照"; }
            }
        }
        finally
        {
            // Always releases the in-flight entry and tries to remove a temp file left by a failed
            // write, ignoring IO and permission errors.
            _readingLoadouts.Remove((account, lv));
            if (temporary is not null) { try { _cacheFiles.DeleteFile(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
    /// <summary>
    /// Loads a disk snapshot as stale only when authorization was confirmed online, access is not
    /// denied and no marker exists. These conditions are checked again after reading, since they
    /// can change meanwhile. Files larger than 32 MiB (33,554,432 bytes) are skipped, the content
    /// must pass ValidateLoadouts for the tier, and any exception leaves _loadouts unchanged.
    /// </summary>
    private void LoadCachedSnapshot(string account, int lv)
    {
        try
        {
            if (!_loadoutAuthorizationConfirmed || _accessDenied || CachedAccountRevoked(account)) return;
            var path = SnapshotPath(account, lv);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 33_554_432) return;
            var result = EconomyJson.Read<LoadoutSnapshot>(File.ReadAllBytes(path));
            EconomyClient.ValidateLoadouts(result, lv);
            if (!_loadoutAuthorizationConfirmed || _accessDenied || CachedAccountRevoked(account)) return;
            _loadouts[lv] = result with { CacheState = "stale" };
        }
        catch { }
    }
    /// <summary>
    /// Opens details for a catalog item by id. It does nothing without a catalog, for an unknown
    /// id, or after dispose.
    /// </summary>
    private void OpenItem(string id, string? calculation = null)
    {
        var item = _catalog?.Items.FirstOrDefault(i => i.Id == id);
        if (item is null) return;
        if (_disposed) return;
        var detail = ItemDetail(item, calculation);
        ShowDetail(detail);
    }
    /// <summary>
    /// Builds an item detail window. The history callback captures the current account and throws
    /// OperationCanceledException if the panel was disposed or the account changed during the read.
    /// The favorite callbacks use the same toggle as Favorite_Click and save and redraw the market.
    /// </summary>
    private EconomyDetailWindow ItemDetail(EconomyItem item, string? calculation)
    {
        var account = _activeAccount;
        Func<TimeSpan, DateTimeOffset?, CancellationToken, Task<PriceHistoryRead>>? history = _itemHistorySource is null || account is null ? null : async (range, end, cancellation) =>
        {
            var read = await _itemHistorySource.ReadAsync(account, item.Id, range, end, cancellation);
            if (_disposed || _activeAccount != account || _account() != account) throw new OperationCanceledException(cancellation);
            return read;
        };
        // The source mode text is passed in replay and current-prices modes only.
        return new EconomyDetailWindow(item, _prices, calculation, IsHistoryReplay || IsCurrentPrices ? SourceModeText.Text : null, () => _favorites.Contains(item.Id), () => { if (!_favorites.Add(item.Id)) _favorites.Remove(item.Id); SavePreferences(); RenderMarket(); }, history, _itemHistorySource?.SourceLabel) { Owner = Window.GetWindow(this) };
    }
    /// <summary>
    /// Whole-number format with the current culture's grouping, so 1234567 shows as "1,234,567" in
    /// an English culture.
    /// </summary>
    internal static string Money(decimal value) => value.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// Sale fee percentage shown in the manufacturing breakdowns.
    /// </summary>
    private static decimal TradingFeePercent => 13.00m;
    private bool _disposed;
    private bool _accessDenied;
    /// <summary>
    /// Calling it again does nothing. _disposed is set before ClearAccountData so the refresh
    /// button is not reset. The replacement token that the clear creates is then cancelled and
    /// disposed, and the client is disposed if it supports IDisposable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _currentQuoteTimer?.Stop();
        _disposed = true;
        ClearAccountData();
        _cancellation.Cancel(); _cancellation.Dispose();
        (_client as IDisposable)?.Dispose();
    }
}
