/*
 * Hosts a WPF control that lets the user pick a capture window, tune six colour parameters with
 * sliders, and start, stop or compare a filter run through IFilterRuntime. Runtime status events
 * are marshalled to the dispatcher and dropped when a subscription generation counter has moved
 * on, so events arriving after unload or dispose never touch the UI. Target discovery runs on a
 * DispatcherTimer only while the view is loaded, visible and subscribed, and a second generation
 * counter discards results from a discovery that was overtaken. Presets combine built-in values
 * with user presets from a FilterProfileDocument persisted through FilterProfileStore. The
 * _updating and _refreshing flags keep control changes made by code from re-entering the handlers
 * meant for user input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;

namespace BrineVel.Filters.Ui;

public partial class FilterView : UserControl, IDisposable
{
    private readonly IFilterRuntime _runtime;
    private readonly FilterProfileStore _store;
    /// <summary>
    /// Set only after InitializeComponent, so handlers raised while the XAML is built return early.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Raised while code itself sets sliders, the preset list or the original toggle, so
    /// ParameterChanged, PresetSelectionChanged and OriginalChanged ignore those changes.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Raised while RefreshTargets replaces the combo items or selection, so TargetSelectionChanged
    /// does not treat an automatic pick as the user's explicit choice.
    /// </summary>
    private bool _refreshing;
    private bool _subscribed;
    private bool _disposed;
    /// <summary>
    /// Incremented on every subscribe and unsubscribe attempt; queued status callbacks and
    /// StartAsync capture it and drop their work once it differs.
    /// </summary>
    private int _subscriptionGeneration;
    // This request is owned by the view.
    private CancellationTokenSource? _pendingStart;
    /// <summary>
    /// Last status applied on the UI thread; reset to null on load when the runtime is stopped, and
    /// UpdateRunState then falls back on _runtime.IsRunning.
    /// </summary>
    private FilterRuntimeStatus? _latestStatus;
    private readonly DispatcherTimer _targetRefreshTimer;
    /// <summary>
    /// True while timer-driven discovery is wanted; cleared by StopTargetPolling.
    /// </summary>
    private bool _targetPolling;
    /// <summary>
    /// Re-entry guard so only one RefreshTargets call runs at a time.
    /// </summary>
    private bool _discoveringTargets;
    /// <summary>
    /// Bumped on every polling start and stop; a RefreshTargets call that captured an older value
    /// publishes nothing.
    /// </summary>
    private int _targetDiscoveryGeneration;
    // Null means Automatic. Once the user makes an explicit choice, keep that exact target until
    // they choose automatic selection again or its process exits.
    private CaptureTarget? _explicitTarget;
    /// <summary>
    /// Bound to PresetList; built-in presets first, then user presets, rebuilt by RebuildPresets.
    /// </summary>
    private readonly ObservableCollection<PresetOption> _options = new();
    private FilterProfileDocument _document = new();
    /// <summary>
    /// False when the profile failed to load at construction; save, import and delete are then
    /// blocked so the unreadable file is never overwritten, while export stays available.
    /// </summary>
    private bool _profileReadable = true;

    /// <summary>
    /// Public entry point that polls for target windows every four seconds.
    /// </summary>
    public FilterView(IFilterRuntime runtime, FilterProfileStore store)
        : this(runtime, store, TimeSpan.FromSeconds(4))
    {
    }

    /// <summary>
    /// The refresh interval must be positive. Timer and event wiring come before the profile load,
    /// and the load error message is shown last so later feedback cannot hide it.
    /// </summary>
    internal FilterView(IFilterRuntime runtime, FilterProfileStore store, TimeSpan targetRefreshInterval)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        if (targetRefreshInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(targetRefreshInterval));
        // Bound to this control's dispatcher, so each tick runs on the UI thread.
        _targetRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = targetRefreshInterval
        };
        _targetRefreshTimer.Tick += TargetRefreshTick;
        InitializeComponent();
        PresetList.ItemsSource = _options;
        // The owning shell may keep pages loaded while hidden and close/reopen the whole view.
        // Subscribe only while loaded so live controller state can never attach twice.
        Loaded += ViewLoaded;
        Unloaded += ViewUnloaded;
        SizeChanged += ViewSizeChanged;
        IsVisibleChanged += ViewVisibilityChanged;
        _ready = true;

        string? startupMessage = null;
        try
        {
            // On failure _document stays the empty default, so only built-in presets and default
            // parameters appear.
            _document = _store.Load();
        }
        catch (Exception ex)
        {
            _profileReadable = false;
            SaveButton.IsEnabled = false;
            ImportButton.IsEnabled = false;
            SaveButton.ToolTip = ImportButton.ToolTip = "现有方案文件无法读取，已保留原文件。请先将当前参数导出到其他文件。";
            ToolTipService.SetShowOnDisabled(SaveButton, true);
            ToolTipService.SetShowOnDisabled(ImportButton, true);
            startupMessage = $"{ex.Message} 原文件已保留；当前调参仍可导出。";
        }
        RebuildPresets();
        try
        {
            ApplyParameters(_document.LastParameters, "上次使用的参数");
            // Compares against the normalized slider values, so a preset is selected only when the
            // restored parameters equal it exactly; otherwise no preset is selected.
            SelectPreset(_options.FirstOrDefault(option => option.Preset.Parameters == Parameters));
        }
        catch (Exception ex)
        {
            Feedback($"初始化滤镜参数失败：{ex.Message}", true);
        }
        // initialize bypasses the loaded and visible check, which is still false here, so the
        // combo is filled once before the first Loaded event.
        RefreshTargets(initialize: true);
        if (startupMessage is not null) Feedback(startupMessage, true);
    }

    /// <summary>
    /// Rebuilt from the sliders on every read and normalized, so equality checks against preset
    /// parameters compare like with like.
    /// </summary>
    public FilterParameters Parameters => new FilterParameters(
        BrightnessSlider.Value,
        ContrastSlider.Value,
        SaturationSlider.Value,
        TemperatureSlider.Value,
        ShadowsSlider.Value,
        SharpnessSlider.Value).Normalized();

    /// <summary>
    /// Example: at an ActualWidth of 800 the layout is compact, so TargetActions moves under the
    /// header across both columns, the gap and right editor columns collapse to zero width, and
    /// AdjustmentCard drops to row 1 of the left column.
    /// </summary>
    private void ViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // On narrow widths the header shortcuts are hidden and the cards stack vertically.
        var compact = ActualWidth < 850;
        HeaderShortcuts.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(TargetActions, compact ? 1 : 0);
        Grid.SetColumn(TargetActions, compact ? 0 : 1);
        Grid.SetColumnSpan(TargetActions, compact ? 2 : 1);
        TargetActions.Margin = compact ? new Thickness(0, 12, 0, 0) : new Thickness(18, 0, 0, 0);
        EditorLayout.ColumnDefinitions[0].Width = new GridLength(compact ? 1 : 0.85, GridUnitType.Star);
        EditorLayout.ColumnDefinitions[1].Width = new GridLength(compact ? 0 : 16);
        EditorLayout.ColumnDefinitions[2].Width = compact ? new GridLength(0) : new GridLength(1.15, GridUnitType.Star);
        Grid.SetRow(AdjustmentCard, compact ? 1 : 0);
        Grid.SetColumn(AdjustmentCard, compact ? 0 : 2);
        AdjustmentCard.Margin = compact ? new Thickness(0, 16, 0, 0) : new Thickness(0);
    }

    private void ViewLoaded(object sender, RoutedEventArgs e)
    {
        // Repeated Loaded events, or a Loaded after Dispose, must not attach a second
        // StatusChanged handler.
        if (_disposed || _subscribed) return;
        _runtime.StatusChanged += RuntimeStatusChanged;
        _subscribed = true;
        _subscriptionGeneration++;
        // A stopped runtime must not merge into pre-subscription optimistic UI state. The next
        // event is authoritative in every startup/cancel/stop race.
        if (!_runtime.IsRunning) _latestStatus = null;
        UpdateRuntimeButtons();
        UpdateRunState();
        UpdateTargetPolling();
    }

    private void ViewUnloaded(object sender, RoutedEventArgs e)
    {
        // Teardown order: polling and any pending start are cancelled, then unsubscribing bumps
        // the generation so queued status updates are discarded before the runtime is stopped.
        StopTargetPolling();
        CancelPendingStart();
        Unsubscribe();
        // Dispose has already stopped the runtime and has no UI left to report to.
        if (_disposed) return;
        try
        {
            _runtime.Stop();
        }
        catch (Exception ex)
        {
            Feedback($"停止失败：{ex.Message}", true);
        }
    }

    private void Unsubscribe()
    {
        // Bumped even when not subscribed, so every call invalidates queued status callbacks and
        // in-flight starts.
        _subscriptionGeneration++;
        if (!_subscribed) return;
        _runtime.StatusChanged -= RuntimeStatusChanged;
        _subscribed = false;
    }

    /// <summary>
    /// May be raised on any thread. The generation is captured now and the status is applied
    /// directly on the UI thread or queued at Background priority; the queued callback checks again
    /// because the view may unload or resubscribe before it runs.
    /// </summary>
    private void RuntimeStatusChanged(FilterRuntimeStatus status)
    {
        if (_disposed || !_subscribed || Dispatcher.HasShutdownStarted) return;
        var generation = _subscriptionGeneration;
        if (Dispatcher.CheckAccess())
        {
            ApplyRuntimeStatus();
            return;
        }
        try
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, ApplyRuntimeStatus);
        }
        catch (InvalidOperationException) when (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            // The owner has no pending UI work once the dispatcher has shut down.
        }

        void ApplyRuntimeStatus()
        {
            if (_disposed || !_subscribed || generation != _subscriptionGeneration || !IsLoaded) return;
            _latestStatus = status;
            UpdateRuntimeButtons();
            UpdateRunState();
            // Counts as really running only after at least one frame has been presented; this
            // picks the fallback text when the status carries no message.
            var real = status.IsRunning && status.PresentedFrames > 0;
            RuntimeMessageText.Text = status.Message ?? (real ? "滤镜正在运行。" : "请选择目标窗口开始预览。");
            // Keeps OriginalChanged from sending the runtime's own state straight back through
            // SetEnabled.
            _updating = true;
            try { OriginalToggle.IsChecked = !status.FilterEnabled; }
            finally { _updating = false; }
        }
    }

    /// <summary>
    /// Identity is handle, process id and process name without regard to case. A null on either
    /// side yields false, so two nulls do not match: a running target that is replaced by no
    /// selection still counts as a change in RefreshTargets.
    /// </summary>
    private static bool SameTarget(CaptureTarget? first, CaptureTarget? second) =>
        first is not null && second is not null &&
        first.Handle == second.Handle &&
        first.ProcessId == second.ProcessId &&
        string.Equals(first.ProcessName, second.ProcessName, StringComparison.OrdinalIgnoreCase);

    private bool CanDiscoverTargets =>
        !_disposed && _subscribed && IsLoaded && IsVisible;

    private void ViewVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        UpdateTargetPolling();

    /// <summary>
    /// Idempotent while polling. Starting bumps the discovery generation, refreshes at once, then
    /// starts the timer only if polling is still wanted after that refresh.
    /// </summary>
    private void UpdateTargetPolling()
    {
        if (!CanDiscoverTargets)
        {
            StopTargetPolling();
            return;
        }
        if (_targetPolling) return;

        _targetPolling = true;
        _targetDiscoveryGeneration++;
        RefreshTargets();
        if (_targetPolling && CanDiscoverTargets) _targetRefreshTimer.Start();
    }

    /// <summary>
    /// The generation bump makes any RefreshTargets still running discard its results through
    /// CanDiscover.
    /// </summary>
    private void StopTargetPolling()
    {
        _targetPolling = false;
        _targetDiscoveryGeneration++;
        _targetRefreshTimer.Stop();
    }

    private void TargetRefreshTick(object? sender, EventArgs e)
    {
        // Stops the timer itself when the view has become hidden, unloaded, unsubscribed or
        // disposed between ticks.
        if (!_targetPolling || !CanDiscoverTargets)
        {
            StopTargetPolling();
            return;
        }
        // Do not replace the items while the user is choosing a target in the open drop-down.
        if (!TargetCombo.IsDropDownOpen) RefreshTargets();
    }

    private void RefreshClicked(object sender, RoutedEventArgs e) => RefreshTargets();

    /// <summary>
    /// Zero handles are dropped and duplicates by handle and process id keep their first entry. The
    /// explicit target is kept while it is still listed; otherwise it reverts to automatic, which
    /// picks a target only when exactly one passes IsDeltaTarget. Example: two flagged windows and
    /// no explicit choice leave the selection null and ask the user to choose.
    /// </summary>
    private void RefreshTargets(bool initialize = false)
    {
        if (_disposed || ((!initialize && !CanDiscoverTargets) || _discoveringTargets)) return;
        _discoveringTargets = true;
        var generation = _targetDiscoveryGeneration;
        try
        {
            // Captured before the items change, so a running or starting filter can be stopped if
            // its target is no longer the one selected.
            var previous = TargetCombo.SelectedItem as CaptureTarget;
            var targets = _runtime.GetTargets()
                .Where(target => target.Handle != 0)
                .DistinctBy(target => (target.Handle, target.ProcessId))
                .ToArray();
            // An owner may dispose this component or stop polling while discovery is running;
            // stale results must not publish UI state.
            if (!CanDiscover()) return;
            var selected = targets.FirstOrDefault(target => SameTarget(target, _explicitTarget));
            // The explicit window is gone, so selection falls back to automatic.
            if (selected is null) _explicitTarget = null;
            var deltaTargets = targets.Where(IsDeltaTarget).ToArray();
            var selection = selected ?? (deltaTargets.Length == 1 ? deltaTargets[0] : null);
            _refreshing = true;
            try
            {
                // Items are replaced only when the list differs by element equality, so an
                // unchanged periodic refresh does not rebuild the drop-down.
                if (TargetCombo.ItemsSource is not IReadOnlyList<CaptureTarget> current ||
                    !current.SequenceEqual(targets))
                    TargetCombo.ItemsSource = targets;
                TargetCombo.SelectedItem = selection;
            }
            finally
            {
                _refreshing = false;
            }
            UpdateRuntimeButtons();
            // A running or pending filter stops when the selection moves away from the previous
            // target, including to no selection.
            if ((_runtime.IsRunning || _pendingStart is not null) &&
                previous is not null && !SameTarget(previous, selection))
            {
                CancelPendingStart();
                _runtime.Stop();
                UpdateRuntimeButtons();
            }
            // Message priority: minimized selection, kept explicit target, automatic pick, several
            // candidates, then waiting.
            TargetStatusText.Text = selection?.IsMinimized == true ? MinimizedTargetMessage(selection) :
                selected is not null ? "已保留所选窗口：" + selected.Title :
                selection is not null ? "已自动识别：" + selection.Title :
                deltaTargets.Length > 1 ? "发现多个三角洲游戏窗口，请选择要应用滤镜的窗口。" :
                                                          "等待三角洲游戏启动，启动后会自动识别；也可手动选择其他窗口。";
        }
        catch (Exception ex)
        {
            // A failure of a stale discovery is silent; a current one shows the error and the
            // timer retries on its next tick.
            if (CanDiscover()) TargetStatusText.Text = "暂时无法查找窗口，将自动重试：" + ex.Message;
        }
        finally
        {
            _discoveringTargets = false;
        }

        // initialize skips the loaded and visible check but not the dispose and generation checks.
        bool CanDiscover() => !_disposed &&
            generation == _targetDiscoveryGeneration && (initialize || CanDiscoverTargets);
    }

    private static bool IsDeltaTarget(CaptureTarget target) => target.IsDeltaForceGame;

    /// <summary>
    /// Wording depends on whether the runtime is currently running.
    /// </summary>
    private string MinimizedTargetMessage(CaptureTarget target) =>
        "已识别：" + target.Title + "。游戏已最小化，" +
        (_runtime.IsRunning ? "恢复窗口后继续显示滤镜。" : "恢复窗口后可使用滤镜。");

    /// <summary>
    /// Handles only user changes. A null selection returns to automatic detection, and any change
    /// while running or starting stops the filter; if stopping fails the status text is left
    /// unchanged.
    /// </summary>
    private void TargetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _refreshing || _disposed) return;
        var explicitChoice = TargetCombo.SelectedItem is CaptureTarget;
        _explicitTarget = TargetCombo.SelectedItem as CaptureTarget;
        UpdateRuntimeButtons();
        if (_runtime.IsRunning || _pendingStart is not null)
        {
            try
            {
                CancelPendingStart();
                _runtime.Stop();
                UpdateRuntimeButtons();
            }
            catch (Exception ex)
            {
                Feedback($"切换窗口时停止失败：{ex.Message}", true);
                return;
            }
        }
        TargetStatusText.Text = _explicitTarget?.IsMinimized == true ?
            MinimizedTargetMessage(_explicitTarget) :
            _explicitTarget is null ? "等待自动识别三角洲游戏窗口。" : $"已选择：{_explicitTarget.Title}";
        Feedback(_explicitTarget?.IsMinimized == true ? "目标窗口已最小化，恢复窗口后可开始预览。" :
                 (explicitChoice ? "目标窗口已切换，可以开始预览。" : "请选择目标窗口。"));
    }

    /// <summary>
    /// StartAsync reports its own failures through Feedback.
    /// </summary>
    private async void PreviewClicked(object sender, RoutedEventArgs e) =>
        await StartAsync(FilterDisplayMode.Preview);

    private async void ApplyClicked(object sender, RoutedEventArgs e) =>
        await StartAsync(FilterDisplayMode.Overlay);

    /// <summary>
    /// Only one start may be pending; its CancellationTokenSource in _pendingStart is what Stop,
    /// Unloaded and Dispose cancel. The subscription generation captured here detects an unload,
    /// dispose or resubscribe during the await, in which case the runtime is stopped instead of
    /// success being reported.
    /// </summary>
    private async Task StartAsync(FilterDisplayMode mode)
    {
        if (_disposed || !IsLoaded) return;
        if (_pendingStart is not null)
        {
            Feedback("正在处理启动请求，请等待或点击停止。");
            return;
        }
        if (TargetCombo.SelectedItem is not CaptureTarget target)
        {
            Feedback("请先选择一个目标窗口。", true);
            return;
        }
        // A minimized WGC item has an empty rectangle and the platform will not return a frame.
        // Keep the preferred target selected so the cards resume automatically on restore.
        if (target.IsMinimized)
        {
            Feedback("目标窗口已最小化，请恢复窗口后再开启滤镜。");
            return;
        }
        // The started window becomes the explicit target, so later refreshes keep it selected.
        _explicitTarget = target;
        var request = new CancellationTokenSource();
        var generation = _subscriptionGeneration;
        _pendingStart = request;
        UpdateRuntimeButtons();
        RunStateText.Text = "正在启动";
        Feedback("正在启动滤镜。若 Windows 请求无边框捕获授权，请在系统窗口中选择；也可点击停止取消启动。");
        try
        {
            // Current slider values and the original toggle are pushed before starting, so the
            // first frames use them.
            _runtime.UpdateParameters(Parameters);
            _runtime.SetEnabled(!OriginalToggle.IsChecked.GetValueOrDefault());
            await _runtime.StartAsync(target, mode, request.Token);
            // A cancellation that arrives just as the runtime completes still routes through the
            // catch and stops the runtime.
            request.Token.ThrowIfCancellationRequested();
            if (_disposed || !IsLoaded || generation != _subscriptionGeneration)
            {
                TryStopAfterCancelledStart();
                return;
            }
            Feedback(mode == FilterDisplayMode.Preview ?
                     "预览已启动。拖动滑杆可实时调参，F6 切换原图。" :
                     "滤镜已启动。切回目标窗口查看效果，F6 开关滤镜，F7 停止。");
        }
        catch (OperationCanceledException)
        {
            TryStopAfterCancelledStart();
            if (!_disposed && IsLoaded && generation == _subscriptionGeneration)
            {
                RunStateText.Text = "已取消启动";
                Feedback("已取消启动。尚未完成的系统授权不会启动滤镜。");
            }
        }
        catch (Exception ex)
        {
            if (!_disposed && IsLoaded && generation == _subscriptionGeneration)
                Feedback($"无法开始：{ex.Message}", true);
        }
        finally
        {
            // Cleared only if it is still this request's token source; it is then disposed.
            if (ReferenceEquals(_pendingStart, request)) _pendingStart = null;
            request.Dispose();
            if (!_disposed && IsLoaded)
            {
                UpdateRuntimeButtons();
                UpdateRunState();
            }
        }
    }

    /// <summary>
    /// While a start is pending, start buttons, target combo and refresh are disabled. Stop is
    /// enabled while running or while the pending start has not yet been cancelled, so a second
    /// Stop click cannot be sent during cancellation.
    /// </summary>
    private void UpdateRuntimeButtons()
    {
        if (_disposed) return;
        var cancellationPending = _pendingStart is not null;
        PreviewButton.IsEnabled = ApplyButton.IsEnabled =
            !cancellationPending && TargetCombo.SelectedItem is CaptureTarget { IsMinimized: false };
        TargetCombo.IsEnabled = RefreshButton.IsEnabled = !cancellationPending;
        StopButton.IsEnabled = _runtime.IsRunning || _pendingStart is { IsCancellationRequested: false };
    }

    private void CancelPendingStart() => _pendingStart?.Cancel();

    /// <summary>
    /// A pending start overrides status. Otherwise the latest status picks the text; example:
    /// running, filter enabled, width 1920 and height 0 yields the waiting-for-picture text.
    /// </summary>
    private void UpdateRunState()
    {
        if (_pendingStart is not null)
        {
            RunStateText.Text = _pendingStart.IsCancellationRequested ? "已取消启动" : "正在启动";
            return;
        }
        var status = _latestStatus;
        RunStateText.Text = status is null
            ? (_runtime.IsRunning ? "等待画面" : "待开始")
            : !status.IsRunning ? "已停止"
            : !status.FilterEnabled ? "原图对比"
            : status.Width <= 0 || status.Height <= 0 ? "等待画面"
            : status.PresentedFrames == 0 ? "等待显示" : "滤镜已开启";
    }

    private void TryStopAfterCancelledStart()
    {
        try { _runtime.Stop(); }
        catch (ObjectDisposedException) { } // The owner may dispose during cleanup.
        catch (Exception ex) when (!_disposed && IsLoaded && !Dispatcher.HasShutdownStarted)
        {
            // An owner without a visible status area must still learn about cleanup failure.
            Feedback($"取消后的停止操作失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Whether a start was pending is read before cancelling, so the message can tell cancelling a
    /// start from stopping a run.
    /// </summary>
    private void StopClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var cancelling = _pendingStart is not null;
            CancelPendingStart();
            _runtime.Stop();
            UpdateRuntimeButtons();
            RunStateText.Text = cancelling ? "已取消启动" : "已停止";
            Feedback(cancelling ? "已取消启动。尚未完成的系统授权不会启动滤镜。" : "滤镜已停止。当前参数和方案仍保留。");
        }
        catch (Exception ex)
        {
            Feedback($"停止失败：{ex.Message}", true);
        }
    }

    private void PresetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _updating || _disposed) return;
        var option = PresetList.SelectedItem as PresetOption;
        // Delete is possible only for user presets while the profile file is readable; clearing
        // the selection just updates this.
        DeleteButton.IsEnabled = _profileReadable && option?.Preset is { IsBuiltIn: false };
        if (option is null) return;
        try
        {
            ApplyParameters(option.Preset.Parameters, option.Preset.Name);
            Feedback($"已选择「{option.Preset.Name}」。" + (_runtime.IsRunning ? "画面参数已同步。" : "开始预览即可查看效果。"));
        }
        catch (Exception ex)
        {
            Feedback($"应用方案失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// A user slider move clears the preset selection under _updating, so PresetSelectionChanged
    /// does not reapply a preset, and then sends the new values to the runtime.
    /// </summary>
    private void ParameterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || _updating || _disposed) return;
        UpdateValueLabels();
        _updating = true;
        try { PresetList.SelectedItem = null; }
        finally { _updating = false; }
        DeleteButton.IsEnabled = false;
        ActivePresetText.Text = "自定义调整";
        try
        {
            _runtime.UpdateParameters(Parameters);
            Feedback(_runtime.IsRunning ? "自定义参数已同步到画面。" : "参数已调整。开始预览后可查看效果，也可保存成个人方案。");
        }
        catch (Exception ex)
        {
            Feedback($"更新参数失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Sliders are set under _updating so six ParameterChanged calls neither clear the preset nor
    /// push partial values; the runtime receives one update afterwards. Exceptions from that update
    /// reach the caller, which reports them.
    /// </summary>
    private void ApplyParameters(FilterParameters parameters, string label)
    {
        parameters = parameters.Normalized();
        _updating = true;
        try
        {
            BrightnessSlider.Value = parameters.Brightness;
            ContrastSlider.Value = parameters.Contrast;
            SaturationSlider.Value = parameters.Saturation;
            TemperatureSlider.Value = parameters.Temperature;
            ShadowsSlider.Value = parameters.Shadows;
            SharpnessSlider.Value = parameters.Sharpness;
            ActivePresetText.Text = label;
            UpdateValueLabels();
        }
        finally
        {
            _updating = false;
        }
        _runtime.UpdateParameters(parameters);
    }

    private void UpdateValueLabels()
    {
        // Example: brightness 0.15 shows as +15%, -0.05 as -5% and 0 as 0%; contrast 1.2 shows as
        // 1.20×.
        BrightnessValue.Text = $"{BrightnessSlider.Value * 100.0:+0;-0;0}%";
        ContrastValue.Text = $"{ContrastSlider.Value:F2}×";
        SaturationValue.Text = $"{SaturationSlider.Value:F2}×";
        TemperatureValue.Text = $"{TemperatureSlider.Value * 100.0:+0;-0;0}";
        ShadowsValue.Text = $"{ShadowsSlider.Value * 100.0:F0}%";
        SharpnessValue.Text = $"{SharpnessSlider.Value * 100.0:F0}%";
    }

    private void OriginalChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _updating || _disposed) return;
        try
        {
            // A checked toggle means show the original picture, so the filter is enabled when it
            // is unchecked.
            var enabled = !OriginalToggle.IsChecked.GetValueOrDefault();
            _runtime.SetEnabled(enabled);
            Feedback(enabled ? "滤镜效果已开启。" : "已切换为原始画面对比，参数仍保留。");
        }
        catch (Exception ex)
        {
            Feedback($"切换原图失败：{ex.Message}", true);
        }
    }

    private void ResetClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyParameters(FilterParameters.Neutral, "原始画面");
            // Selects the first preset with neutral parameters, or none if no preset is neutral.
            SelectPreset(_options.FirstOrDefault(option => option.Preset.Parameters.IsNeutral));
            Feedback("六项参数已恢复默认值。");
        }
        catch (Exception ex)
        {
            Feedback($"重置失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Clearing the list under _updating keeps PresetSelectionChanged from applying the blank
    /// selection; delete stays disabled until a user preset is selected.
    /// </summary>
    private void RebuildPresets()
    {
        _updating = true;
        try
        {
            _options.Clear();
            foreach (var preset in FilterPresets.BuiltIn)
                _options.Add(new PresetOption(preset, "预设", PresetDescription(preset)));
            foreach (var preset in _document.UserPresets)
                _options.Add(new PresetOption(preset, "个人", "你保存的调色参数"));
            PresetCountText.Text = $"{FilterPresets.BuiltIn.Count} 预设 · {_document.UserPresets.Count} 个人";
            DeleteButton.IsEnabled = false;
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Example: contrast 1.1, saturation 1.25 and shadows 0.2 describe as 1.10×, 1.25× and 20%.
    /// </summary>
    private static string PresetDescription(FilterPreset preset) =>
        preset.Parameters.IsNeutral ? "保留画面原始色彩" :
        $"对比 {preset.Parameters.Contrast:F2}× · 饱和 {preset.Parameters.Saturation:F2}× · 暗部 {preset.Parameters.Shadows * 100.0:F0}%";

    private void SelectPreset(PresetOption? option)
    {
        _updating = true;
        try { PresetList.SelectedItem = option; }
        finally { _updating = false; }
        DeleteButton.IsEnabled = _profileReadable && option?.Preset is { IsBuiltIn: false };
        if (option is not null) ActivePresetText.Text = option.Preset.Name;
    }

    /// <summary>
    /// The trimmed name must be 1 to 64 characters with no control characters, and at most 100 user
    /// presets may exist. The new document, which also records the current parameters, is saved
    /// before _document is replaced, so a failed save leaves memory and list unchanged.
    /// </summary>
    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        if (!_profileReadable) return;
        var name = PresetNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 64 || name.Any(char.IsControl))
        {
            Feedback("请输入 1～64 个字符的方案名称，不包含控制字符。", true);
            return;
        }
        if (_document.UserPresets.Count >= 100)
        {
            Feedback("个人方案已达到 100 套。删除一套后再保存。", true);
            return;
        }

        try
        {
            // May change the name so it does not clash with an existing user preset; the message
            // reports the adjusted name.
            name = FilterPresets.UniqueName(name, _document.UserPresets);
            // The N format gives 32 hex digits with no hyphens, making the id distinct from
            // built-in ids with this prefix-free form.
            var preset = new FilterPreset($"user-{Guid.NewGuid():N}", name, Parameters, false);
            var document = new FilterProfileDocument(
                _document.UserPresets.Append(preset).ToArray(), Parameters);
            _store.Save(document);
            _document = document;
            RebuildPresets();
            // The preset was just added, so First always finds it.
            SelectPreset(_options.First(option => option.Preset.Id == preset.Id));
            Feedback($"已保存「{name}」，下次启动也可使用。");
        }
        catch (Exception ex)
        {
            Feedback($"保存失败：{ex.Message}", true);
        }
    }

    private void DeleteClicked(object sender, RoutedEventArgs e)
    {
        // Only user presets can be deleted, and only while the profile file is readable.
        if (!_profileReadable || PresetList.SelectedItem is not PresetOption { Preset.IsBuiltIn: false } option) return;
        try
        {
            // Removes by id and also records the current parameters; saved before _document is
            // replaced.
            var document = new FilterProfileDocument(
                _document.UserPresets.Where(preset => preset.Id != option.Preset.Id).ToArray(), Parameters);
            _store.Save(document);
            _document = document;
            RebuildPresets();
            ActivePresetText.Text = "自定义调整";
            Feedback($"已删除「{option.Preset.Name}」。当前参数仍可继续使用。");
        }
        catch (Exception ex)
        {
            Feedback($"删除失败：{ex.Message}", true);
        }
    }

    private void ImportClicked(object sender, RoutedEventArgs e)
    {
        if (!_profileReadable) return;
        var dialog = new OpenFileDialog
        {
            Title = "导入滤镜方案",
            Filter = "滤镜方案 (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        // Any result other than true, including closing the dialog, counts as cancelled.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            Feedback("已取消导入。");
            return;
        }
        try
        {
            // Size check, parse, de-duplicating merge and the 100 cap: FilterProfileStore.Import.
            var document = FilterProfileStore.Import(dialog.FileName, _document, out var added);
            _store.Save(document);
            _document = document;
            RebuildPresets();
            // The imported file's current parameters replace the slider values and are sent to the
            // runtime.
            ApplyParameters(document.LastParameters, "导入的当前参数");
            SelectPreset(_options.FirstOrDefault(option => option.Preset.Parameters == Parameters));
            Feedback($"已导入 {added} 套个人方案，并应用文件中的当前参数。重复方案已自动跳过。");
        }
        catch (Exception ex)
        {
            Feedback($"导入失败：{ex.Message}", true);
        }
    }

    private void ExportClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出滤镜方案",
            Filter = "滤镜方案 (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            FileName = "我的滤镜方案.json",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            Feedback("已取消导出。");
            return;
        }
        try
        {
            // Export is allowed with an unreadable profile, but not onto the store's own file,
            // compared by full path without regard to case.
            if (!_profileReadable && string.Equals(
                    Path.GetFullPath(dialog.FileName), _store.FilePath, StringComparison.OrdinalIgnoreCase))
                throw new FilterProfileException("请另选文件名导出，以保留无法读取的原方案文件。");
            var document = new FilterProfileDocument(_document.UserPresets, Parameters);
            // A separate store for the chosen path writes the file; the view's own store and
            // _document are unchanged.
            new FilterProfileStore(dialog.FileName).Save(document);
            Feedback($"已导出 {_document.UserPresets.Count} 套个人方案及当前参数：{Path.GetFileName(dialog.FileName)}");
        }
        catch (Exception ex)
        {
            Feedback($"导出失败：{ex.Message}", true);
        }
    }

    /// <summary>
    /// Error messages use one fixed palette and other messages another; new brushes are created on
    /// each call.
    /// </summary>
    private void Feedback(string message, bool error = false)
    {
        FeedbackText.Text = message;
        FeedbackText.Foreground = new System.Windows.Media.SolidColorBrush(error
            ? System.Windows.Media.Color.FromRgb(152, 96, 25)
            : System.Windows.Media.Color.FromRgb(36, 118, 83));
        FeedbackBorder.Background = new System.Windows.Media.SolidColorBrush(error
            ? System.Windows.Media.Color.FromRgb(248, 240, 223)
            : System.Windows.Media.Color.FromRgb(229, 240, 233));
        FeedbackBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(error
            ? System.Windows.Media.Color.FromRgb(230, 213, 175)
            : System.Windows.Media.Color.FromRgb(223, 231, 225));
    }

    /// <summary>
    /// Idempotent. Polling and timer ticks are stopped, a pending start is cancelled, and view
    /// events are detached so a later Loaded cannot resubscribe; errors from the final Stop are
    /// ignored.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopTargetPolling();
        _targetRefreshTimer.Tick -= TargetRefreshTick;
        // If this page is removed while Windows capture authorization is still pending, cancel
        // that runtime operation first.
        CancelPendingStart();
        Unsubscribe();
        Loaded -= ViewLoaded;
        Unloaded -= ViewUnloaded;
        SizeChanged -= ViewSizeChanged;
        IsVisibleChanged -= ViewVisibilityChanged;
        try { _runtime.Stop(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Kind and Description are display strings filled in by RebuildPresets.
    /// </summary>
    public sealed record PresetOption(FilterPreset Preset, string Kind, string Description);
}
