/*
 * A WPF user control with three tool pages: power plan, NVIDIA power management and filters. The
 * constructor builds each page in code and registers it with Add, and ShowPage swaps the chosen
 * page into PageContent. The power page reads, applies and restores plans through the power
 * service. The NVIDIA page reads state in a background watch loop that polls again after the retry
 * delay while the game still has to be detected. Every apply or restore goes through RunAsync,
 * which stops the watch, disables the page and may restart the watch afterwards; a generation
 * counter and a one-slot read gate keep stale or overlapping reads from touching the UI.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrineVel.GameOptimization.Ui;

public partial class GameToolsView : UserControl
{
    /// <summary>
    /// Page ids in display order. The first one is the initial page and the default SelectedPageId,
    /// and each id must match a key passed to Add in the constructor, or ShowPage throws.
    /// </summary>
    public static IReadOnlyList<string> PageIds { get; } = Array.AsReadOnly(["power", "nvidia", "filters"]);

    /// <summary>
    /// The single action id used for scanning, applying and restoring, and for matching entries in
    /// the pending list.
    /// </summary>
    private const string NvidiaAction = "nvidia-power-management";
    private readonly Dictionary<string, ToolPage> _pages = [];
    private readonly IPowerPlanService? _power;
    private readonly IGameOptimizationService? _system;
    private readonly ComboBox _powerChoices;
    private readonly TextBlock _powerCurrent;
    private readonly TextBlock _powerMessage;
    private readonly TextBlock _nvidiaCurrent;
    private readonly TextBlock _nvidiaMessage;
    private readonly TextBlock _feedback;
    private readonly Button _powerApply;
    private readonly Button _powerRestore;
    private readonly Button _nvidiaApply;
    private readonly Button _nvidiaRestore;
    /// <summary>
    /// One-slot gate so only one ReadNvidiaStateAsync runs at a time. RunAsync takes it and
    /// releases it at once, just to wait out a read already in progress.
    /// </summary>
    private readonly SemaphoreSlim _nvidiaReadGate = new(1, 1);
    /// <summary>
    /// Wait between watch polls, and before the first poll after an operation; the constructor
    /// rejects zero or negative values.
    /// </summary>
    private readonly TimeSpan _nvidiaRetryDelay;
    /// <summary>
    /// Cancellation source of the running watch loop, or null when none runs; RefreshVisiblePage
    /// checks for null so it never starts a second loop.
    /// </summary>
    private CancellationTokenSource? _nvidiaRefreshCancellation;
    /// <summary>
    /// Incremented by every stop. Each loop captures the value at its start and quits once it
    /// differs, so a loop resuming after an await cannot update the UI for a newer session.
    /// </summary>
    private long _nvidiaRefreshGeneration;
    /// <summary>
    /// Last NeedsGameDetection value that was displayed. It starts true so that a first failed read
    /// keeps retrying and RunAsync restarts the watch.
    /// </summary>
    private bool _nvidiaNeedsGameDetection = true;

    public string SelectedPageId { get; private set; } = PageIds[0];
    /// <summary>
    /// True only inside RunAsync; while it is set, ShowPage and RefreshAsync do nothing, and the
    /// watch loop exits.
    /// </summary>
    public bool IsOperationRunning { get; private set; }
    public event EventHandler? OperationRunningChanged;

    public GameToolsView(
        IPowerPlanService? power = null,
        IGameOptimizationService? system = null,
        FrameworkElement? filterContent = null,
        TimeSpan? nvidiaRetryDelay = null)
    {
        _power = power;
        _system = system;
        // A null argument gives 5 seconds between polls.
        _nvidiaRetryDelay = nvidiaRetryDelay ?? TimeSpan.FromSeconds(5);
        if (_nvidiaRetryDelay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(nvidiaRetryDelay));
        }

        // Must run before the helpers below, which call FindResource and RegisterName and use the
        // XAML-named elements.
        InitializeComponent();
        _feedback = Named("OperationFeedback", Text(""));
        _feedback.Margin = new Thickness(0, 8, 0, 0);
        FeedbackContent.Content = _feedback;

        _powerChoices = Named("PowerPlanChoice", new ComboBox
        {
            Style = GetStyle("Tools.Combo"),
            DisplayMemberPath = nameof(PowerPlanOption.Name),
            SelectedValuePath = nameof(PowerPlanOption.Id),
            Margin = new Thickness(0, 12, 0, 16)
        });
        _powerCurrent = Named("PowerCurrent", Text("尚未读取当前电源计划", true));
        _powerMessage = Named("PowerMessage", Text("", true));
        _powerApply = Button("PowerApply", "应用所选方案", async (_, _) => await ApplyPowerAsync());
        _powerRestore = Button("PowerRestore", "恢复原计划", async (_, _) => await RestorePowerAsync(), false);
        var powerRefresh = Button("PowerRefresh", "刷新电源计划", async (_, _) => await RefreshAsync(), false);
        powerRefresh.IsEnabled = power is not null;
        // Apply and restore stay disabled until a successful read sets them from the returned
        // state.
        _powerApply.IsEnabled = _powerRestore.IsEnabled = false;
        var powerPanel = Stack();
        powerPanel.Children.Add(Card("当前电源计划", _powerCurrent, powerRefresh));
        powerPanel.Children.Add(Card("选择方案", Text("可选择系统已有方案或随助手提供的六个电源方案。选择随附方案后，点击应用会先导入再切换。", true), _powerChoices, _powerMessage));
        powerPanel.Children.Add(Actions(_powerApply, _powerRestore));
        powerPanel.Children.Add(Text("应用前保存原计划；恢复时只还原助手最后一次应用的计划。", true));
        Add("power", "电源计划", "选择电源方案，查看当前状态并恢复原计划。", powerPanel);

        _nvidiaCurrent = Named("NvidiaCurrent", Text("正在查找三角洲行动", true));
        _nvidiaMessage = Named("NvidiaMessage", Text("", true));
        _nvidiaApply = Button("NvidiaApply", "使用最高性能优先", async (_, _) => await ApplyNvidiaAsync());
        _nvidiaRestore = Button("NvidiaRestore", "恢复原设置", async (_, _) => await RestoreNvidiaAsync(), false);
        var nvidiaRefresh = Button("NvidiaRefresh", "刷新显卡状态", async (_, _) => await RefreshAsync(), false);
        nvidiaRefresh.IsEnabled = system is not null;
        _nvidiaApply.IsEnabled = _nvidiaRestore.IsEnabled = false;
        var nvidiaPanel = Stack();
        nvidiaPanel.Children.Add(Card("三角洲行动程序配置", _nvidiaCurrent, _nvidiaMessage, nvidiaRefresh));
        nvidiaPanel.Children.Add(Card("电源管理", Text("接通电源时，将三角洲行动的 NVIDIA 程序电源管理设置为“最高性能优先”。", true), Text("保存原设置供恢复。请在游戏关闭时应用，下一次启动游戏后使用。", true)));
        nvidiaPanel.Children.Add(Actions(_nvidiaApply, _nvidiaRestore));
        Add("nvidia", "NVIDIA 电源管理", "调整三角洲行动的显卡电源策略。", nvidiaPanel);

        // Without filterContent the page shows a placeholder card instead.
        Add("filters", "画面滤镜", "选择游戏窗口，调整色彩并启用滤镜。", filterContent ?? Card("滤镜组件未加载", Text("请使用包含滤镜组件的三角洲助手安装包。", true)));

        // Runs before the control is loaded, so RefreshVisiblePage returns early here and the
        // Loaded handler performs the first read.
        ShowPage(PageIds[0]);
        Loaded += (_, _) => RefreshVisiblePage();
        // Hiding the control cancels the watch; showing it again restarts the read for the current
        // page.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                StopNvidiaRefresh();
            }
            else
            {
                RefreshVisiblePage();
            }
        };
        Unloaded += (_, _) => StopNvidiaRefresh();
    }

    /// <summary>
    /// Ignored while an operation runs, so the page cannot change under it; an id not added in the
    /// constructor throws.
    /// </summary>
    public void ShowPage(string id)
    {
        if (IsOperationRunning)
        {
            return;
        }

        if (!_pages.TryGetValue(id, out var page))
        {
            throw new ArgumentOutOfRangeException(nameof(id));
        }

        // Stop the old watch first, so an in-flight loop sees both a new generation and a
        // different page and drops its result.
        StopNvidiaRefresh();
        SelectedPageId = id;
        ToolTitleText.Text = page.Title;
        ToolDescriptionText.Text = page.Description;
        // Only the filters page hides the header and description and gets no body margin.
        PageHeader.Visibility = ToolDescriptionText.Visibility = id == "filters" ? Visibility.Collapsed : Visibility.Visible;
        BodyStack.Margin = id == "filters" ? new Thickness(0) : new Thickness(26, 24, 26, 28);
        PageContent.Content = page.Content;
        _feedback.Text = "";
        PageScroll.ScrollToTop();
        RefreshVisiblePage();
    }

    /// <summary>
    /// For NVIDIA, the returned task completes after the first displayed state or error, or when
    /// the loop ends. requireVisible is false, so a manual refresh reads once even when the page is
    /// not watchable. A power read goes through RunAsync, so it disables the page while it runs;
    /// other pages do nothing.
    /// </summary>
    public Task RefreshAsync()
    {
        if (IsOperationRunning)
        {
            return Task.CompletedTask;
        }
        if (SelectedPageId == "nvidia")
        {
            return StartNvidiaRefresh(requireVisible: false);
        }
        return SelectedPageId == "power"
            ? RunAsync(ReadPowerAsync)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Everything the watch needs in order to keep polling; the loop stops once any part turns
    /// false.
    /// </summary>
    private bool CanWatchNvidia =>
        IsLoaded && IsVisible && SelectedPageId == "nvidia" && !IsOperationRunning;

    private void RefreshVisiblePage()
    {
        if (!IsLoaded || !IsVisible || IsOperationRunning)
        {
            return;
        }
        if (SelectedPageId == "nvidia")
        {
            // Loaded and IsVisibleChanged can both fire, so an active loop is left running rather
            // than restarted.
            if (_nvidiaRefreshCancellation is null)
            {
                _ = StartNvidiaRefresh(requireVisible: true);
            }
        }
        else if (SelectedPageId == "power")
        {
            _ = RefreshAsync();
        }
    }

    private void StopNvidiaRefresh()
    {
        // Bump the generation before cancelling, so a loop that resumes from an await sees the
        // mismatch even before it checks the token.
        _nvidiaRefreshGeneration++;
        var cancellation = _nvidiaRefreshCancellation;
        _nvidiaRefreshCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
    }

    /// <summary>
    /// Replaces any running watch. With no system service it shows a message and returns a
    /// completed task; otherwise it returns the first-refresh task instead of the loop's own task.
    /// </summary>
    private Task StartNvidiaRefresh(bool requireVisible, bool delayFirst = false)
    {
        StopNvidiaRefresh();
        if (_system is null)
        {
            _nvidiaMessage.Text = "显卡组件未加载。";
            return Task.CompletedTask;
        }

        var cancellation = new CancellationTokenSource();
        _nvidiaRefreshCancellation = cancellation;
        var generation = _nvidiaRefreshGeneration;
        // RunContinuationsAsynchronously keeps a caller's continuation from running inline inside
        // TrySetResult in the middle of the loop.
        var firstRefresh = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = WatchNvidiaAsync(cancellation.Token, generation, requireVisible, delayFirst, firstRefresh);
        return firstRefresh.Task;
    }

    private async Task WatchNvidiaAsync(
        CancellationToken cancellationToken,
        long generation,
        bool requireVisible,
        bool delayFirst,
        TaskCompletionSource firstRefresh)
    {
        try
        {
            if (delayFirst)
            {
                await Task.Delay(_nvidiaRetryDelay, cancellationToken);
            }
            // With requireVisible false, visibility is not part of this check. The !CanWatchNvidia
            // test after the first display still ends the loop, so a manual refresh while hidden
            // reads exactly once.
            while (!cancellationToken.IsCancellationRequested &&
                   generation == _nvidiaRefreshGeneration &&
                   SelectedPageId == "nvidia" &&
                   !IsOperationRunning &&
                   (!requireVisible || CanWatchNvidia))
            {
                try
                {
                    var state = await ReadNvidiaStateAsync(cancellationToken);
                    // Checked again after the await, because a stop, page switch or operation may
                    // have happened during the read; in that case the result is dropped.
                    if (cancellationToken.IsCancellationRequested ||
                        generation != _nvidiaRefreshGeneration ||
                        SelectedPageId != "nvidia" ||
                        IsOperationRunning ||
                        (requireVisible && !CanWatchNvidia))
                    {
                        return;
                    }
                    DisplayNvidiaState(state);
                    firstRefresh.TrySetResult();
                    // Polling continues only while the game still has to be detected. Once a read
                    // reports it found, or the page is no longer watchable, the loop ends after
                    // one display.
                    if (!state.NeedsGameDetection || !CanWatchNvidia)
                    {
                        return;
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    if (cancellationToken.IsCancellationRequested ||
                        generation != _nvidiaRefreshGeneration ||
                        SelectedPageId != "nvidia" ||
                        IsOperationRunning ||
                        (requireVisible && !CanWatchNvidia))
                    {
                        return;
                    }
                    // Any other failure is shown with its message, and both buttons are disabled
                    // until a read succeeds.
                    _nvidiaMessage.Text = "显卡状态暂时无法读取：" + exception.Message;
                    _nvidiaApply.IsEnabled = _nvidiaRestore.IsEnabled = false;
                    firstRefresh.TrySetResult();
                    // There is no new state here, so the retry decision uses the last displayed
                    // NeedsGameDetection, which is true before any success.
                    if (!_nvidiaNeedsGameDetection || !CanWatchNvidia)
                    {
                        return;
                    }
                }
                // Cancelling during this wait throws, and the outer catch swallows it.
                await Task.Delay(_nvidiaRetryDelay, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Completes the first-refresh task on every exit path, so a caller awaiting
            // RefreshAsync cannot hang when no state was shown.
            firstRefresh.TrySetResult();
        }
    }

    private async Task ReadPowerAsync()
    {
        if (_power is null)
        {
            _powerMessage.Text = "电源组件未加载。";
            return;
        }
        // The user's choice survives a reload if the new options still include it. Otherwise the
        // current plan is selected.
        var selected = _powerChoices.SelectedValue as string;
        var state = await _power.ReadAsync();
        _powerCurrent.Text = state.CurrentName;
        _powerMessage.Text = state.Message;
        _powerChoices.ItemsSource = state.Options;
        _powerChoices.SelectedValue = state.Options.Any(option => option.Id == selected)
            ? selected
            : state.CurrentId;
        // If neither the kept choice nor the current plan is in the list, the index is -1, so fall
        // back to the first option.
        if (_powerChoices.SelectedIndex < 0 && state.Options.Count > 0)
        {
            _powerChoices.SelectedIndex = 0;
        }
        _powerApply.IsEnabled = state.Options.Count > 0;
        _powerRestore.IsEnabled = state.CanRestore;
    }

    private async Task<NvidiaState> ReadNvidiaStateAsync(CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so Release runs only after the gate was actually taken; a
        // cancelled wait releases nothing.
        await _nvidiaReadGate.WaitAsync(cancellationToken);
        try
        {
            // The service calls run on the thread pool, and the await resumes on the caller's
            // context so callers can update controls.
            return await Task.Run(async () =>
            {
                var items = await _system!.ScanSelectedAsync([NvidiaAction], cancellationToken);
                // Null when the scan returned no entry for the action; DisplayNvidiaState then
                // shows the fallback texts.
                var item = items.FirstOrDefault(entry => entry.Definition.Id == NvidiaAction);
                cancellationToken.ThrowIfCancellationRequested();
                var pending = await _system.GetPendingAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Restore is offered only when a pending entry exists for this action.
                return new NvidiaState(item, pending.Any(entry => entry.ActionId == NvidiaAction));
            }, cancellationToken);
        }
        finally
        {
            _nvidiaReadGate.Release();
        }
    }

    private void DisplayNvidiaState(NvidiaState state)
    {
        var item = state.Item;
        _nvidiaCurrent.Text = item?.Inspection.CurrentSummary ?? "未找到可用的 NVIDIA 程序配置";
        _nvidiaMessage.Text = item?.Inspection.Message ?? "请安装 NVIDIA 驱动并确认已安装三角洲行动。";
        _nvidiaNeedsGameDetection = state.NeedsGameDetection;
        // Apply is enabled only for an item that is applicable, can be applied and is not yet
        // optimized.
        _nvidiaApply.IsEnabled = item is { Inspection.IsApplicable: true, Inspection.CanApply: true, IsOptimized: false };
        _nvidiaRestore.IsEnabled = state.CanRestore;
    }

    private Task ApplyPowerAsync() => RunAsync(async () =>
    {
        // Does nothing when no plan is selected or the service is missing.
        if (_power is null || _powerChoices.SelectedValue is not string id)
        {
            return;
        }
        var result = await _power.ApplyAsync(id);
        Feedback(result);
        // Called directly, not through RefreshAsync, because RunAsync would ignore a nested call
        // while IsOperationRunning is set.
        await ReadPowerAsync();
    });

    private Task RestorePowerAsync() => RunAsync(async () =>
    {
        if (_power is null)
        {
            return;
        }
        var result = await _power.RestoreAsync();
        Feedback(result);
        await ReadPowerAsync();
    });

    private Task ApplyNvidiaAsync() => RunAsync(async () =>
    {
        if (_system is null)
        {
            return;
        }
        var report = await _system.ApplyAsync([NvidiaAction]);
        Feedback(report);
        // CancellationToken.None lets this read finish even though RunAsync stopped the watch; no
        // loop is running, so it displays the result directly.
        DisplayNvidiaState(await ReadNvidiaStateAsync(CancellationToken.None));
    });

    private Task RestoreNvidiaAsync() => RunAsync(async () =>
    {
        if (_system is null)
        {
            return;
        }
        var report = await _system.RestoreSelectedAsync([NvidiaAction]);
        Feedback(report);
        DisplayNvidiaState(await ReadNvidiaStateAsync(CancellationToken.None));
    });

    /// <summary>
    /// Serializes user operations: stops the watch, locks the page and notifies listeners, runs the
    /// operation, then unlocks and resumes watching if needed.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        // A second click while an operation runs is dropped, not queued.
        if (IsOperationRunning)
        {
            return;
        }

        StopNvidiaRefresh();
        IsOperationRunning = true;
        PageContent.IsEnabled = false;
        OperationRunningChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            // Waits for a watch read that was cancelled but may still hold the gate, so the
            // operation never overlaps a read.
            await _nvidiaReadGate.WaitAsync();
            _nvidiaReadGate.Release();
            await operation();
        }
        catch (Exception exception)
        {
            // Failures from the operation are shown in the feedback line and not passed on to the
            // click handler.
            _feedback.Text = exception is OperationCanceledException ? "操作已取消。" : "操作未完成：" + exception.Message;
            _feedback.Foreground = Brushes.Salmon;
        }
        finally
        {
            IsOperationRunning = false;
            PageContent.IsEnabled = true;
            OperationRunningChanged?.Invoke(this, EventArgs.Empty);
            // On the NVIDIA page, with the game still undetected, watching resumes and the first
            // poll waits one retry delay.
            if (CanWatchNvidia && _nvidiaNeedsGameDetection)
            {
                _ = StartNvidiaRefresh(requireVisible: true, delayFirst: true);
            }
        }
    }

    private void Feedback(OperationReport report) => Feedback(report.Results.ToArray());

    private void Feedback(params OperationResult[] results)
    {
        _feedback.Text = string.Join("\n", results.Select(result => result.Message));
        // Salmon if any result is Failed or Unsafe. An empty report leaves the text empty in the
        // primary color.
        _feedback.Foreground = results.Any(result => result.Status is OperationStatus.Failed or OperationStatus.Unsafe)
            ? Brushes.Salmon
            : OptimizationColors.Primary;
    }

    private void Add(string id, string title, string description, FrameworkElement content) =>
        _pages.Add(id, new ToolPage(title, description, content));

    private Style GetStyle(string key) => (Style)FindResource(key);
    private StackPanel Stack() => new();

    private TextBlock Text(string value, bool muted = false) => new()
    {
        Text = value,
        Style = GetStyle(muted ? "Optimization.MutedTextStyle" : "Optimization.TextStyle"),
        FontSize = 13,
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// Registers the element in this control's namescope so it can be found by name; WPF rejects a
    /// name registered twice.
    /// </summary>
    private T Named<T>(string name, T element) where T : FrameworkElement
    {
        element.Name = name;
        RegisterName(name, element);
        return element;
    }

    private Button Button(string name, string caption, RoutedEventHandler click, bool primary = true)
    {
        var button = Named(name, new Button
        {
            Content = caption,
            Style = GetStyle(primary ? "Optimization.PrimaryButtonStyle" : "Optimization.ButtonStyle"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 10, 12)
        });
        button.Click += click;
        return button;
    }

    private WrapPanel Actions(params Button[] buttons)
    {
        var panel = new WrapPanel();
        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>
    /// Wraps the children under a semibold 16-pt heading inside a styled Border with a bottom
    /// margin.
    /// </summary>
    private Border Card(string title, params UIElement[] children)
    {
        var inner = Stack();
        var heading = Text(title);
        heading.FontSize = 16;
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 0, 0, 16);
        inner.Children.Add(heading);
        foreach (var child in children) inner.Children.Add(child);
        return new Border { Style = GetStyle("Optimization.CardStyle"), Child = inner, Margin = new Thickness(0, 0, 0, 16) };
    }

    private sealed record ToolPage(string Title, string Description, FrameworkElement Content);

    private sealed record NvidiaState(OptimizationItem? Item, bool CanRestore)
    {
        /// <summary>
        /// False when no item was found, so a missing item stops the watch after one read.
        /// </summary>
        public bool NeedsGameDetection => Item?.Inspection.NeedsGameDetection == true;
    }

}
