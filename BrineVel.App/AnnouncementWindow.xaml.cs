/*
 * Lists the announcements held in a ClientAnnouncementStore as expandable cards, and marks the
 * shown ones read when the user leaves. The stored items render at once. On Loaded the window
 * awaits the refresh delegate, whose result becomes the online flag that picks the status line,
 * and then renders again. Closing the window or the acknowledge button saves read state for the
 * last rendered snapshot and calls readChanged. A flag keeps that save to once per window, and a
 * failed save is tried again on the next attempt.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrineVel.PriceSync;

namespace BrineVel.App;

public partial class AnnouncementWindow : Window
{
    private readonly ClientAnnouncementStore _store;
    private readonly Func<Task<bool>> _refresh;
    private readonly Action _readChanged;
    /// <summary>
    /// Snapshot of the items last rendered; this, not the store's current list, is what gets marked
    /// read.
    /// </summary>
    private ClientAnnouncement[] _displayed = [];
    private bool _online;
    private bool _closed;
    /// <summary>
    /// Set only after MarkRead and readChanged both succeed, so the Close that follows a successful
    /// acknowledge click does not save again.
    /// </summary>
    private bool _acknowledged;

    internal AnnouncementWindow(ClientAnnouncementStore store,
        Func<Task<bool>> refresh, Action readChanged, bool online)
    {
        InitializeComponent();
        _store = store;
        _refresh = refresh;
        _readChanged = readChanged;
        _online = online;
        // 底部公告入口打开的是同一个普通窗口；小屏幕比固定首屏尺寸更优先。
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        // Minimums are lowered to the clamped size, since a larger MinHeight or MinWidth would
        // override it; e.g. a 700-pixel work area turns Height 800 into 700, and any MinHeight
        // above 700 into 700.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
        // RefreshAsync checks this after its await, because the window may close while the refresh
        // is running.
        Closed += (_, _) => _closed = true;
        Render();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void Render()
    {
        // 读状态保存由刷新和关闭调用点负责播报一次，渲染函数不能独立制造多余反馈。
        _displayed = [.. _store.Items];
        AnnouncementsPanel.Children.Clear();
        // When offline with a known fetch time, the status shows the saved copy's time; offline
        // with a default FetchedAt, it reports failure; online, it only says whether the list is
        // empty.
        StatusText.Text = !_online
            ? _store.FetchedAt != default
                ? $"暂时无法连接，正在显示 {_store.FetchedAt.ToLocalTime():MM-dd HH:mm} 保存的公告。"
                : "暂时无法获取公告，请检查网络后刷新。"
            : _displayed.Length == 0 ? "暂无公告。" : "查看更新内容和最新消息。";
        if (_displayed.Length == 0) return;
        foreach (var item in _displayed)
        {
            var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock
            {
                Text = (item.Pinned ? "置顶   " : "")
                    + (item.Version is null ? "公告" : $"v{item.Version}")
                    + (_store.IsUnread(item) ? "   · 未读" : ""),
                Foreground = (System.Windows.Media.Brush)FindResource("PrimaryBrush"),
                FontSize = 14
            });
            var date = new TextBlock
            {
                Text = item.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd"),
                Foreground = (System.Windows.Media.Brush)FindResource("MutedTextBrush"),
                FontSize = 14
            };
            Grid.SetColumn(date, 1);
            header.Children.Add(date);
            var stack = new StackPanel();
            stack.Children.Add(header);
            stack.Children.Add(new TextBlock
            {
                Text = item.Title,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 4, 0)
            });
            var expander = new Expander
            {
                Header = stack,
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Content = new TextBlock
                {
                    Text = item.Content,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 24,
                    Margin = new Thickness(0, 16, 0, 0),
                    FontSize = 14
                },
                IsExpanded = item == _displayed[0] || _store.IsUnread(item)
            };
            AnnouncementsPanel.Children.Add(new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12),
                Child = expander
            });
        }
    }

    private async Task RefreshAsync()
    {
        RefreshButton.IsEnabled = false;
        try
        {
            // If the delegate throws, nothing is rendered, but the finally block still re-enables
            // the button unless the window has closed.
            _online = await _refresh();
            if (!_closed) Render();
        }
        finally
        {
            // Render 会替换占位控件；登录状态变化导致窗口关闭时不能触碰被捕获的旧控件。
            if (!_closed) RefreshButton.IsEnabled = true;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync();

    private bool AcknowledgeDisplayed()
    {
        if (_acknowledged)
        {
            return true;
        }
        try
        {
            _store.MarkRead(_displayed);
            _readChanged();
            _acknowledged = true;
            return true;
        }
        catch (Exception)
        {
            // An exception from MarkRead or from readChanged lands here; _acknowledged stays
            // false, so the next close or click tries again.
            ReadStatusText.Text = "已读状态保存失败，下次仍会提醒。";
            return false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A failed save only informs the user; the close itself is not cancelled.
        if (!AcknowledgeDisplayed())
        {
            MessageBox.Show(this, "已读状态保存失败，下次仍会提醒。", "更新公告",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        base.OnClosing(e);
    }

    private void Known_Click(object sender, RoutedEventArgs e)
    {
        // The window closes only after a successful save; on failure it stays open with the
        // message in ReadStatusText.
        if (AcknowledgeDisplayed()) Close();
    }
}
