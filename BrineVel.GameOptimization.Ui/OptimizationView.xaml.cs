/*
 * Runs game-optimization and restore passes through the injected service and shows their live
 * progress and final results in an overlay. RunOptimizationAsync and RunRestoreAsync follow the
 * same sequence: they move onto the UI thread, refuse to start while busy, call BeginOperation,
 * await the service, render the results, call FinishOperation, quietly reload pending journal
 * entries, and call EndBusy in finally. During a run, service progress arrives through
 * ViewProgress and is forwarded into UpdateProgress on the dispatcher. Each run bumps
 * _operationVersion, so a RefreshAsync call already in flight discards its stale result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrineVel.GameOptimization.Ui;

public partial class OptimizationView : UserControl
{
    private readonly IGameOptimizationService _service;
    private readonly ObservableCollection<OptimizationProgressRow> _rows = new();
    /// <summary>
    /// Journal entries from the service; the Restore button is enabled only while this list is
    /// non-empty.
    /// </summary>
    private IReadOnlyList<JournalEntry> _pending = Array.Empty<JournalEntry>();
    /// <summary>
    /// _busy blocks new runs and refreshes, _refreshing stops overlapping refreshes,
    /// _operationFinished makes late progress reports leave final results untouched, and _restoring
    /// picks restore wording for rows and status text.
    /// </summary>
    private bool _busy, _refreshing, _operationFinished, _restoring;
    private long _operationVersion;
    public OptimizationView(IGameOptimizationService service, IBackgroundApplicationService background, string environmentSummary)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        ArgumentNullException.ThrowIfNull(background);
        InitializeComponent();
        // CRLF is replaced before lone LF, otherwise the LF pass would leave stray CR characters;
        // "a\r\nb" becomes "a · b".
        var summary = (environmentSummary ?? string.Empty).Replace("\r\n", " · ").Replace('\n', ' ').Trim();
        EnvironmentText.Text = summary; EnvironmentText.ToolTip = summary;
        ProgressList.ItemsSource = _rows;
        SizeChanged += (_, _) =>
        {
            // Keeps the card 48 px smaller than the control, with a floor: a height of 600 gives
            // 552, while a height of 200 still gives 220.
            if (ActualHeight > 0) DialogCard.MaxHeight = Math.Max(220, ActualHeight - 48);
            if (ActualWidth > 0) DialogCard.MaxWidth = Math.Max(280, ActualWidth - 48);
        };
    }
    public bool IsOperationRunning => _busy;
    public string OperationTitle => OperationTitleText.Text;
    public event EventHandler? OperationRunningChanged;

    public async Task RefreshAsync()
    {
        // Off-thread callers re-enter on the dispatcher, and Unwrap makes them wait for the whole
        // refresh rather than just its scheduling.
        if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(RefreshAsync).Task.Unwrap(); return; }
        if (_busy || _refreshing) return; _refreshing = true;
        // Captured so a result that arrives after an operation has started or finished is dropped
        // instead of overwriting newer state.
        var version = _operationVersion;
        try
        {
            var pending = await _service.GetPendingAsync();
            if (_busy || version != _operationVersion) return;
            _pending = pending;
            RefreshButtons();
        }
        catch (Exception error)
        {
            // Errors are also dropped if an operation intervened; otherwise they appear on the
            // landing panel in the warning colour.
            if (_busy || version != _operationVersion) return;
            LandingStatusText.Text = "恢复记录读取失败：" + error.Message;
            LandingStatusText.Foreground = OptimizationColors.Warning;
        }
        finally { _refreshing = false; }
    }

    public async Task RunOptimizationAsync()
    {
        if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(RunOptimizationAsync).Task.Unwrap(); return; }
        if (_busy) return;
        BeginOperation("正在优化", "正在检测环境");
        // Yielding at Render priority lets the overlay paint before the scan begins.
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            var items = await _service.ScanAsync();
            // Items that are applicable but cannot be applied are withheld here and reported as
            // Skipped with their inspection message; items that are not applicable still go to the
            // service.
            var items_to_apply = items.Where(item => item.Inspection.CanApply && item.Inspection.IsApplicable
                                                     || !item.Inspection.IsApplicable).ToArray();
            var unavailable = items.Where(item => item.Inspection.IsApplicable && !item.Inspection.CanApply).Select(item => new OperationResult(item.Definition.Id, item.Definition.Name, OperationStatus.Skipped, item.Inspection.Message, false, false)).ToArray();
            // Rows are created up front for every scanned item, so UpdateProgress finds them by
            // name instead of appending new ones.
            foreach (var item in items) _rows.Add(new OptimizationProgressRow(item.Definition.Name));
            OperationStatusText.Text = "正在配置系统设置";
            OperationProgressBar.IsIndeterminate = false;
            // Math.Max keeps the maximum positive when nothing is to be applied.
            OperationProgressBar.Maximum = Math.Max(1, items_to_apply.Length);
            ProgressCountText.Text = $"0 / {items_to_apply.Length}";
            var progress = new ViewProgress(this, UpdateProgress);
            var apply_report = await _service.ApplyAsync(items_to_apply.Select(item => item.Definition.Id), progress: progress);
            var report = new OperationReport(apply_report.Results.Concat(unavailable).ToArray());
            RenderResults(report);
            // Only applicable items count toward full success; every one of them needs an Applied
            // or AlreadyConfigured result.
            var selected = items.Where(item => item.Inspection.IsApplicable).Select(item => item.Definition.Id).ToHashSet(StringComparer.Ordinal);
            var succeeded = report.Results.Where(result => result.Status is OperationStatus.Applied or OperationStatus.AlreadyConfigured).Select(result => result.ActionId).ToHashSet(StringComparer.Ordinal);
            var nothingChanged = report.Results.Count == 0 || report.Results.All(result => result.Status == OperationStatus.Skipped);
            var failed = report.Results.Any(result => result.Status is OperationStatus.Failed or OperationStatus.Drifted);
            // With three applicable items where two apply and one is withheld as Skipped, the
            // subset test fails and the title becomes partial; an empty or all-skipped report
            // gives "未执行优化". Pending entries are reloaded so EndBusy's button refresh sees the new
            // journal.
            FinishOperation(nothingChanged ? "未执行优化" : !failed && selected.Count > 0 && selected.IsSubsetOf(succeeded) ? "优化完成" : "部分项目未完成", Summary(report), report.Results.Any(result => result.RequiresRestart)); await ReloadPendingQuietlyAsync();
        }
        catch (Exception error) { FinishOperation("部分项目未完成", error.Message, false); }
        finally { EndBusy(); }
    }

    public async Task RunRestoreAsync()
    {
        if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(RunRestoreAsync).Task.Unwrap(); return; }
        if (_busy) return;
        BeginOperation("正在恢复", "正在检查原设置记录");
        await Dispatcher.Yield(DispatcherPriority.Render);
        try
        {
            var report = await _service.RestoreAsync(progress: new ViewProgress(this, UpdateProgress));
            RenderResults(report);
            var noRestorableSettings = report.Results.Count == 0 || report.Results.All(result => result.Status == OperationStatus.Skipped);
            // Success needs every result to be AlreadyConfigured or Restored, so a mix of Restored
            // and Skipped reports a partial restore.
            var restored = report.Results.Count > 0 && report.Results.All(result => result.Status is OperationStatus.AlreadyConfigured or OperationStatus.Restored);
            FinishOperation(noRestorableSettings ? "未执行恢复" : restored ? "恢复完成" : "部分项目未恢复", Summary(report), report.Results.Any(result => result.RequiresRestart)); await ReloadPendingQuietlyAsync();
        }
        catch (Exception error) { FinishOperation("部分项目未恢复", error.Message, false); }
        finally { EndBusy(); }
    }
    /// <summary>
    /// These async void handlers depend on the Run methods catching their own exceptions.
    /// </summary>
    private async void Optimize_Click(object sender, RoutedEventArgs e) => await RunOptimizationAsync();
    private async void Restore_Click(object sender, RoutedEventArgs e) => await RunRestoreAsync();
    private void BeginOperation(string title, string status)
    {
        // OperationRunningChanged fires after _busy is set, so listeners read IsOperationRunning
        // as true. _restoring is derived from the title string, so that literal must match the one
        // RunRestoreAsync passes.
        _busy = true; OperationRunningChanged?.Invoke(this, EventArgs.Empty); _operationVersion++; _operationFinished = false; _restoring = title == "正在恢复"; _rows.Clear(); OperationOverlay.Visibility = Visibility.Visible;
        OperationTitleText.Text = title; OperationTitleText.Foreground = OptimizationColors.Text; OperationStatusText.Text = status;
        OperationProgressBar.IsIndeterminate = true; OperationProgressBar.Value = 0; OperationProgressBar.Maximum = 1; ProgressCountText.Text = string.Empty;
        RestartText.Visibility = Visibility.Collapsed; CloseOverlayButton.Visibility = Visibility.Collapsed; LandingPanel.IsEnabled = false; RefreshButtons();
    }
    private void UpdateProgress(OptimizationProgress progress)
    {
        // Once FinishOperation has run, the rows from RenderResults must not be overwritten by
        // late reports.
        if (!_busy || _operationFinished) return;
        if (!string.IsNullOrWhiteSpace(progress.Name))
        {
            // Rows are matched by name, so items with the same name share the first matching row.
            var row = _rows.FirstOrDefault(value => value.Name == progress.Name);
            if (row is null) { row = new OptimizationProgressRow(progress.Name, _restoring); _rows.Add(row); }
            row.Update(progress.Status, progress.Message);
        }
        // A null status marks an item starting and shows its name; a set status switches back to
        // the generic phase text.
        OperationStatusText.Text = !progress.Status.HasValue
            ? (_restoring ? "正在恢复" : "正在优化") + " " + progress.Name
            : (_restoring ? "正在恢复原设置" : "正在配置系统设置");
        OperationProgressBar.IsIndeterminate = progress.Total <= 0;
        // Completed is clamped, so Completed 7 with Total 5 shows "5 / 5" and a full bar.
        if (progress.Total > 0) { OperationProgressBar.Maximum = progress.Total; OperationProgressBar.Value = Math.Clamp(progress.Completed, 0, progress.Total); ProgressCountText.Text = $"{Math.Clamp(progress.Completed, 0, progress.Total)} / {progress.Total}"; }
    }
    private void RenderResults(OperationReport report)
    {
        // Progress rows are replaced by one row per result, which includes the unavailable items
        // appended after the service results.
        _rows.Clear();
        foreach (var result in report.Results)
        {
            var row = new OptimizationProgressRow(result.Name, _restoring); row.Update(result.Status, result.Message); _rows.Add(row);
        }
        OperationProgressBar.IsIndeterminate = false; OperationProgressBar.Maximum = Math.Max(1, report.Results.Count); OperationProgressBar.Value = report.Results.Count; ProgressCountText.Text = $"{report.Results.Count} / {report.Results.Count}";
    }
    private void FinishOperation(string title, string summary, bool requiresRestart)
    {
        // Only the two exact completion titles get the primary colour; every other title shows as
        // a warning.
        _operationFinished = true; OperationTitleText.Text = title; var success = title is "优化完成" or "恢复完成"; OperationTitleText.Foreground = success ? OptimizationColors.Primary : OptimizationColors.Warning; OperationStatusText.Text = summary;
        // The landing panel stays disabled until CloseOverlay_Click re-enables it.
        OperationProgressBar.IsIndeterminate = false; RestartText.Visibility = requiresRestart ? Visibility.Visible : Visibility.Collapsed; CloseOverlayButton.Visibility = Visibility.Visible;
        LandingStatusText.Text = title; LandingStatusText.Foreground = success ? OptimizationColors.Primary : OptimizationColors.Warning;
    }
    private async Task ReloadPendingQuietlyAsync()
    {
        // On failure _pending keeps its previous value, so the Restore button state reflects the
        // last successful read.
        try { _pending = await _service.GetPendingAsync(); } catch (Exception) { }
    }
    private void EndBusy()
    {
        // Buttons are refreshed after _busy is cleared, so they can become enabled again.
        _busy = false; OperationRunningChanged?.Invoke(this, EventArgs.Empty); RefreshButtons();
    }
    private void CloseOverlay_Click(object sender, RoutedEventArgs e)
    {
        // The overlay cannot be dismissed while an operation is still running.
        if (_busy) return; OperationOverlay.Visibility = Visibility.Collapsed; LandingPanel.IsEnabled = true;
    }
    private void RefreshButtons()
    {
        OptimizeButton.IsEnabled = !_busy; RestoreButton.IsEnabled = !_busy && _pending.Count > 0; CloseOverlayButton.IsEnabled = !_busy;
    }
    private static string Summary(OperationReport report)
    {
        if (report.Results.Count == 0) return "当前没有可执行的项目。";
        // Statuses are grouped in order of first appearance: two Applied and one Skipped give "已优化
        // 2 项 · 已跳过 1 项".
        var summary = string.Join(" · ", report.Results.GroupBy(result => result.Status).Select(group => $"{OptimizationProgressRow.Label(group.Key)} {group.Count()} 项"));
        // RequiresGameRestart drives only this note; RequiresRestart separately drives
        // RestartText.
        return report.Results.Any(result => result.RequiresGameRestart) ? summary + "\n重新启动游戏后生效。" : summary;
    }
    private sealed class ViewProgress(OptimizationView view, Action<OptimizationProgress> update) : IProgress<OptimizationProgress>
    {
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so a background reporter blocks until the UI has
        /// applied the update.
        /// </summary>
        public void Report(OptimizationProgress value) { if (view.Dispatcher.CheckAccess()) update(value); else view.Dispatcher.Invoke(() => update(value)); }
    }
}

/// <summary>
/// Bindable view of one item's progress: Update stores a status and message, then raises change
/// notifications for every derived display property, mapping each status to a label, symbol, brush
/// and detail visibility.
/// </summary>
public sealed class OptimizationProgressRow : INotifyPropertyChanged
{
    /// <summary>
    /// _started separates a row still waiting from one that has begun but has no status yet.
    /// </summary>
    private readonly bool _isRestore; private OperationStatus? _status; private string _detail; private bool _started;
    public OptimizationProgressRow(string name, bool isRestore = false) { _isRestore = isRestore; _detail = string.Empty; Name = name; }
    public string Name { get; } public string StatusText => _status is { } status ? Label(status) : !_started ? "等待处理" : !_isRestore ? "正在优化" : "正在恢复";
    public string Symbol => _status switch { OperationStatus.Applied or OperationStatus.AlreadyConfigured or OperationStatus.Restored => "✓", OperationStatus.Failed or OperationStatus.Drifted => "!", OperationStatus.Skipped => "–", _ => "○" };
    public Brush Tone => _status switch { OperationStatus.Applied or OperationStatus.AlreadyConfigured or OperationStatus.Restored => OptimizationColors.Primary, OperationStatus.Failed or OperationStatus.Drifted => OptimizationColors.Warning, _ => OptimizationColors.Muted };
    /// <summary>
    /// Details show only for Failed, Skipped or Drifted rows whose message isn't blank.
    /// </summary>
    public string Detail => _detail; public Visibility DetailVisibility => _status is OperationStatus.Failed or OperationStatus.Skipped or OperationStatus.Drifted && !string.IsNullOrWhiteSpace(_detail) ? Visibility.Visible : Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Update(OperationStatus? status, string message)
    {
        _status = status; _started = true; _detail = message;
        // All five properties are computed from _status and _detail, so each one has to be
        // re-announced.
        foreach (var name in new[] { nameof(StatusText), nameof(Symbol), nameof(Tone), nameof(Detail), nameof(DetailVisibility) }) Notify(name);
    }
    /// <summary>
    /// Statuses not listed here fall back to "未知结果".
    /// </summary>
    internal static string Label(OperationStatus status) => status switch { OperationStatus.Applied => "已优化", OperationStatus.AlreadyConfigured => "已符合", OperationStatus.Skipped => "已跳过", OperationStatus.Failed => "失败", OperationStatus.Restored => "已恢复", OperationStatus.Drifted => "设置已变化", _ => "未知结果" };
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal static class OptimizationColors
{
    /// <summary>
    /// ColorConverter parses the hex string, and frozen brushes can't be modified and can be shared
    /// across threads.
    /// </summary>
    private static Brush Frozen(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
    internal static Brush Text { get; } = Frozen("#253831"); internal static Brush Muted { get; } = Frozen("#64766C"); internal static Brush Primary { get; } = Frozen("#247653"); internal static Brush Warning { get; } = Frozen("#986019");
}
