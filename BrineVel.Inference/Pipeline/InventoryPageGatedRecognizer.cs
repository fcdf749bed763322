/*
 * Wraps a frame recognizer so that the costly full-page recognition runs only after the page-title
 * detector reports one of two known titles on enough consecutive scans. Each Recognize call holds
 * one lock while it does its work in order: it resets the gate when the capture geometry changes,
 * limits header scans to HeaderCheckInterval, and moves a Waiting → Confirming → Recognizing state
 * machine. It then returns one of three things: an empty frame, the cached last result while the
 * header is briefly missing, or a fresh inner result. Status is an immutable snapshot replaced by
 * volatile writes, so readers outside the lock always see a whole record. Leaving a page bumps
 * Generation and marks the recognition context dirty so that the reset callback runs. Exceptions
 * are caught, recorded as Faulted and turned into empty frames.
 */
using System.Runtime.ExceptionServices;
using BrineVel.Core;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// 包装真实识别管线；只有页面标题模板连续确认后才调用昂贵识别。
/// </summary>
public sealed class InventoryPageGatedRecognizer : IFrameRecognizer, IDisposable,
    IFrameRecognitionCadence, IFrameChangeWakeup
{
    /// <summary>
    /// Compared by exact value against detector titles; only these two titles can ever become the
    /// active page.
    /// </summary>
    private const string HarvestTitle = "本局收获";
    private const string EquipmentValueTitle = "装备价值";

    private readonly IFrameRecognizer _inner;
    private readonly IInventoryPageHeaderDetector _headers;
    private readonly InventoryPageGateOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional callback that runs whenever the context is marked dirty; see
    /// ResetRecognitionCoreIfRunnableNow.
    /// </summary>
    private readonly Action? _resetRecognitionContext;
    private readonly bool _ownsInner;

    private readonly object _sync = new();
    /// <summary>
    /// Starts in Waiting with zero counters; TransitionTo replaces it whole and never mutates it.
    /// </summary>
    private InventoryPageGateStatus _status = new(
        InventoryPageGateState.Waiting, null, 0, 0, 0, null
    );
    /// <summary>
    /// Geometry key of the previous frame; null before the first call, so the first frame always
    /// resets to Waiting.
    /// </summary>
    private FrameScope? _scope;
    /// <summary>
    /// Title seen on recent scans but not yet confirmed; _consecutiveMatches counts its unbroken
    /// hits.
    /// </summary>
    private string? _candidateTitle;
    private string? _activeTitle;
    private int _consecutiveMatches;
    /// <summary>
    /// Time of the last header scan; null forces a scan on the next call.
    /// </summary>
    private long? _lastCheckTimestamp;
    /// <summary>
    /// Set when the active page's header first goes missing and cleared when it returns; it drives
    /// HeaderLossGracePeriod.
    /// </summary>
    private long? _activeSinceTimestamp;
    private LabelFrame? _lastResult;
    private bool _lastCallRanInner;
    private FrameRecognitionStatistics _lastStatistics;
    /// <summary>
    /// Set while the reset callback still needs to run; it stays set if the callback throws.
    /// </summary>
    private bool _recognitionContextDirty;
    /// <summary>
    /// 1 only while the inner Recognize call runs, so other threads can read
    /// IsRecognitionInProgress without taking the lock.
    /// </summary>
    private int _innerRunDepth;
    private readonly SafeBoxSummaryWorker? _safeBox;
    private bool _safeBoxEnabled;
    /// <summary>
    /// Latest header match for the page; it supplies the safe-box anchor and the HarvestHeader
    /// bounds.
    /// </summary>
    private InventoryPageHeaderMatch? _activeHeader;
    private bool _equipmentValueEnabled;
    private bool _disposed;

    public InventoryPageGatedRecognizer(
        IFrameRecognizer inner,
        IInventoryPageHeaderDetector headers,
        InventoryPageGateOptions? options = null,
        TimeProvider? timeProvider = null,
        Action? resetRecognitionContext = null,
        bool ownsInner = false,
        bool equipmentValueRecognitionEnabled = false,
        bool enableSafeBoxSummary = false)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _headers = headers ?? throw new ArgumentNullException(nameof(headers));
        _options = options ?? new InventoryPageGateOptions();
        _options.Validate();
        _time = timeProvider ?? TimeProvider.System;
        _resetRecognitionContext = resetRecognitionContext;
        _ownsInner = ownsInner;
        _equipmentValueEnabled = equipmentValueRecognitionEnabled;
        // The worker exists only if enabled here; a later SetSafeBoxSummaryEnabled(true) cannot
        // create it, and with a null worker Apply is skipped.
        if (enableSafeBoxSummary) _safeBox = new SafeBoxSummaryWorker(time: _time);
        _safeBoxEnabled = enableSafeBoxSummary;
    }

    /// <summary>安全栏总额 OCR 是显式后台后处理；识别管线不阻塞等待它。</summary>
    public void SetSafeBoxSummaryEnabled(bool enabled)
    {
        // Written without the lock; Recognize reads it with Volatile.Read, so the change applies
        // on the next inner run.
        System.Threading.Volatile.Write(ref _safeBoxEnabled, enabled);
        if (!enabled) _safeBox?.Reset();
    }

    /// <summary>当前门控状态。</summary>
    public InventoryPageGateStatus Status => System.Threading.Volatile.Read(ref _status);

    /// <summary>页面处于激活状态时允许帧变化唤醒捕获。</summary>
    public bool CanWakeForCaptureChange => Status.IsPageActive;

    /// <summary>帧变化唤醒后使用的捕获节拍。</summary>
    public TimeSpan ChangedMinimumFrameInterval => _options.ActiveMinimumFrameInterval;

    /// <summary>内层整页识别是否正在运行。</summary>
    public bool IsRecognitionInProgress => System.Threading.Volatile.Read(ref _innerRunDepth) != 0;

    /// <summary>切换装备价值页面的识别；关闭时若正处于该页面则回到等待状态。</summary>
    public void SetEquipmentValueRecognitionEnabled(bool enabled)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_equipmentValueEnabled == enabled) return;
            _equipmentValueEnabled = enabled;
            // Forces a header scan on the next Recognize whatever HeaderCheckInterval says.
            _lastCheckTimestamp = null;
            // Only an equipment-value page that is active or being confirmed is dropped; a harvest
            // page is untouched.
            if (!enabled && (_activeTitle == EquipmentValueTitle
                || _candidateTitle == EquipmentValueTitle))
            {
                ClearRecognitionState();
                TransitionTo(
                    InventoryPageGateState.Waiting,
                    generation: _status.Generation + 1
                );
                // The reset callback is not run here; the next Recognize runs it before any scan.
                _recognitionContextDirty = true;
            }
        }
    }

    /// <summary>统一判断 OCR 行结果是否归属当前已确认页面。</summary>
    public bool IsCurrentResult(LabelFrame frame)
    {
        // A frame with no labels and no safe-box summary carries nothing to misattribute, so it is
        // always accepted.
        if (frame.Labels.IsEmpty && frame.SafeBoxSummary is null) return true;
        // After ClearRecognitionState, _lastResult is null, so every non-empty frame is rejected
        // until a new inner run.
        var current = System.Threading.Volatile.Read(ref _lastResult);
        return current is not null
            && frame.FrameId == current.FrameId
            && frame.TargetId == current.TargetId
            && Status.IsPageActive;
    }

    /// <summary>根据当前阶段给运行时捕获节拍提供不同上限。</summary>
    public TimeSpan SuggestedMinimumFrameInterval => Status.State switch
    {
        InventoryPageGateState.Recognizing when _lastStatistics is
        { PendingClassificationItems: > 0 } or
        { PendingOcrItems: > 0 } => _options.PendingMinimumFrameInterval,
        InventoryPageGateState.Recognizing when _lastStatistics is
        {
            // Pending work is checked first; otherwise, no new classifications with every
            // candidate reused (12 candidates, 12 reused, 0 classified) selects the stable
            // interval.
            ClassifiedItems: 0,
            ReusedClassifications: var reused,
            PlayerItemCandidates: var candidates
        } && reused == candidates
            => _options.StableMinimumFrameInterval,
        InventoryPageGateState.Recognizing =>
            _options.ActiveMinimumFrameInterval,
        InventoryPageGateState.HeaderTemporarilyMissing =>
            _options.MissingHeaderMinimumFrameInterval,
        _ => _options.HeaderCheckInterval
    };

    /// <summary>最近一次结果是否由内层完整识别产生。</summary>
    public bool LastCallRanInner { get { lock (_sync) return _lastCallRanInner; } }

    /// <summary>最近一次内层识别的阶段计数；未运行时为默认值。</summary>
    public FrameRecognitionStatistics LastStatistics { get { lock (_sync) return _lastStatistics; } }

    /// <summary>确认页面后调用内层识别；任何异常都会清理页眉状态并返回空结果。</summary>
    public LabelFrame Recognize(CapturedFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Reset per call, so a call that returns early reports no inner run and default
            // statistics.
            _lastCallRanInner = false;
            _lastStatistics = default;
            // One timestamp serves every elapsed-time check in this call.
            long now = _time.GetTimestamp();
            try
            {
                var scope = new FrameScope(
                    frame.TargetId, frame.Width, frame.Height, frame.Dpi, frame.MonitorId
                );
                // Record equality compares target, size, DPI and monitor; any change starts
                // confirmation over with a new Generation.
                if (_scope != scope)
                {
                    _scope = scope;
                    _lastCheckTimestamp = null;
                    ResetToWaiting();
                }
                // Runs a reset left pending by SetEquipmentValueRecognitionEnabled or by a
                // callback that threw on the fault path.
                ResetRecognitionCoreIfRunnableNow();
                // Checked before scanning, so a header that reappears after the grace period has
                // to be confirmed again. With a 2 s grace period, missing since 0 s and now at 2.5
                // s, the gate resets.
                if (_activeSinceTimestamp is { } activeWithoutHeaderSince &&
                    _time.GetElapsedTime(activeWithoutHeaderSince, now) >= _options.HeaderLossGracePeriod)
                    ResetToWaiting();
                // With a 500 ms interval, a last scan at 1.0 s and now at 1.3 s, there is no scan
                // and the previous state decides the result.
                bool scanStarted = _lastCheckTimestamp is not { } lastCheck ||
                    _time.GetElapsedTime(lastCheck, now) >= _options.HeaderCheckInterval;
                if (scanStarted)
                {
                    _lastCheckTimestamp = now;
                    // Counts the scan before detection while keeping the state and title; the
                    // error field is cleared.
                    var current = Status;
                    TransitionTo(current.State, current.Title,
                        headerChecks: current.HeaderChecks + 1);
                }
                if (scanStarted) ApplyHeaderScan(_headers.Detect(frame), now);
                // Uses the same now as the earlier check, so it can fire here only when the scan
                // has just started the missing period and the grace period is zero or less.
                if (_activeSinceTimestamp is { } activeSince &&
                    _time.GetElapsedTime(activeSince, now) >= _options.HeaderLossGracePeriod)
                    ResetToWaiting();
                // No confirmed page, so the inner recognizer is not called.
                if (_activeTitle is null) return Empty(frame);
                // Header missing within the grace period, so the cached result is reused. The copy
                // drops SafeBoxSummary and HarvestHeader because the initializer sets neither;
                // without them, the cached instance itself is returned.
                if (_activeSinceTimestamp is not null)
                {
                    var cached = _lastResult;
                    return cached?.SafeBoxSummary is not null || cached?.HarvestHeader is not null
                        ? new LabelFrame(
                            cached.FrameId, cached.Timestamp, cached.TargetId,
                            cached.Viewport, cached.Labels, cached.ModelVersions)
                        {
                            CaptureGeometryRevision = cached.CaptureGeometryRevision
                        }
                        : cached ?? Empty(frame);
                }

                // The finally block clears the flag even when the inner call throws.
                System.Threading.Volatile.Write(ref _innerRunDepth, 1);
                LabelFrame result;
                try { result = _inner.Recognize(frame); }
                finally { System.Threading.Volatile.Write(ref _innerRunDepth, 0); }
                // A result for another frame, target or viewport is turned into a fault through
                // the catch below.
                if (result.FrameId != frame.FrameId || result.TargetId != frame.TargetId ||
                    result.Viewport != new Viewport(0, 0, frame.Width, frame.Height))
                    throw new InvalidOperationException("识别结果不属于当前页面帧。");
                _lastStatistics = _inner.LastStatistics;
                // Safe-box post-processing runs only on the harvest page with a header match, and
                // only if the worker exists.
                if (System.Threading.Volatile.Read(ref _safeBoxEnabled) &&
                    _safeBox is not null && _activeTitle == HarvestTitle &&
                    _activeHeader is { } activeHeader)
                    result = _safeBox.Apply(frame, result, activeHeader);
                if (_activeTitle == HarvestTitle &&
                    _activeHeader is { } currentHeader)
                {
                    // Rebuilds the frame to attach the header bounds while keeping any summary
                    // added by Apply.
                    result = new LabelFrame(
                        result.FrameId, result.Timestamp, result.TargetId,
                        result.Viewport, result.Labels, result.ModelVersions)
                    {
                        CaptureGeometryRevision = result.CaptureGeometryRevision,
                        SafeBoxSummary = result.SafeBoxSummary,
                        HarvestHeader = new LabelBounds(
                            currentHeader.Bounds.Left, currentHeader.Bounds.Top,
                            currentHeader.Bounds.Width, currentHeader.Bounds.Height)
                    };
                }
                // Feeds both the header-missing path and IsCurrentResult.
                System.Threading.Volatile.Write(ref _lastResult, result);
                _lastCallRanInner = true;
                TransitionTo(InventoryPageGateState.Recognizing, _activeTitle,
                    innerRuns: Status.InnerRuns + 1);
                return result;
            }
            catch (Exception exception)
            {
                // Clears every page state, so the next call starts from Waiting and must confirm a
                // title again.
                ClearRecognitionState();
                _recognitionContextDirty = true;
                // Runs the context reset immediately, but a throwing reset callback is swallowed
                // so that the Faulted status still gets recorded. If it throws, the dirty flag
                // stays set and the reset is retried on the next call.
                try { ResetRecognitionCoreIfRunnableNow(); }
                catch { }
                // Faulted bumps Generation and Failures and drops the title.
                TransitionTo(InventoryPageGateState.Faulted,
                    generation: Status.Generation + 1,
                    error: exception.GetType().Name, exception: exception);
                return Empty(frame);
            }
        }
    }

    private void ApplyHeaderScan(InventoryPageHeaderMatch? match, long now)
    {
        // Any result other than harvest, including none, discards the safe-box state and the
        // stored header.
        if (match?.Title != HarvestTitle) ResetSafeBoxSummaryState();
        // A disabled equipment-value page counts as leaving; if nothing was active or pending, it
        // stays Waiting without a new Generation.
        if (match?.Title == EquipmentValueTitle && !_equipmentValueEnabled)
        {
            if (_activeTitle is not null || _candidateTitle is not null)
            {
                ResetToWaiting();
                return;
            }
            TransitionTo(InventoryPageGateState.Waiting);
            return;
        }
        // Null or unknown title: the streak restarts. An active page enters the missing state, and
        // ??= starts the grace timer only once, so repeated misses do not extend it.
        if (match?.Title is not (
            HarvestTitle or
            EquipmentValueTitle))
        {
            _candidateTitle = null;
            _consecutiveMatches = 0;
            if (_activeTitle is null)
            {
                TransitionTo(InventoryPageGateState.Waiting);
                return;
            }
            _activeSinceTimestamp ??= now;
            TransitionTo(InventoryPageGateState.HeaderTemporarilyMissing,
                title: _activeTitle);
            return;
        }
        // A different known title fully resets the active page, then confirmation of the new title
        // starts from zero.
        if (_activeTitle is not null &&
            !StringComparer.Ordinal.Equals(_activeTitle, match.Title))
            ResetToWaiting();
        _activeHeader = match;

        // The header of the active page is visible again, so the grace timer is cancelled.
        if (_activeTitle is not null)
        {
            _activeSinceTimestamp = null;
            TransitionTo(
                InventoryPageGateState.Recognizing,
                title: _activeTitle
            );
            return;
        }

        // With RequiredConsecutiveMatches at 3, scans H, H, E, E, E confirm E on the fifth scan,
        // because the switch to E restarts the count.
        if (!StringComparer.Ordinal.Equals(_candidateTitle, match.Title))
        {
            _candidateTitle = match.Title;
            _consecutiveMatches = 0;
        }
        _consecutiveMatches++;

        if (_consecutiveMatches >= _options.RequiredConsecutiveMatches)
        {
            _activeTitle = match.Title;
            _activeSinceTimestamp = null;
            TransitionTo(
                InventoryPageGateState.Recognizing,
                title: match.Title
            );
            return;
        }
        TransitionTo(InventoryPageGateState.Confirming, title: match.Title);
    }

    private void ResetToWaiting()
    {
        // Unlike ClearRecognitionState, this also bumps Generation and runs the reset callback at
        // once.
        ClearRecognitionState();
        TransitionTo(
            InventoryPageGateState.Waiting,
            generation: _status.Generation + 1
        );
        _recognitionContextDirty = true;
        ResetRecognitionCoreIfRunnableNow();
    }

    private void ResetRecognitionCoreIfRunnableNow()
    {
        // The flag clears only after the callback returns, so a throwing callback is retried on a
        // later call.
        if (!_recognitionContextDirty) return;
        _resetRecognitionContext?.Invoke();
        _recognitionContextDirty = false;
    }
    private void ResetSafeBoxSummaryState()
    {
        _safeBox?.Reset();
        _activeHeader = null;
    }

    /// <summary>
    /// Leaves _scope, _lastCheckTimestamp, the dirty flag and the status untouched; callers handle
    /// those.
    /// </summary>
    private void ClearRecognitionState()
    {
        ResetSafeBoxSummaryState();
        _candidateTitle = null;
        _activeTitle = null;
        _consecutiveMatches = 0;
        _activeSinceTimestamp = null;
        System.Threading.Volatile.Write(ref _lastResult, null);
        _lastCallRanInner = false;
        _lastStatistics = default;
    }

    /// <summary>
    /// Counters not passed carry over, but title and error default to null and must be passed again
    /// to keep them. LastException persists, and Failures counts each transition that carries an
    /// exception.
    /// </summary>
    private void TransitionTo(
        InventoryPageGateState state,
        string? title = null,
        long? generation = null,
        long? headerChecks = null,
        long? innerRuns = null,
        string? error = null,
        Exception? exception = null
    )
    {
        // This read-modify-write is not atomic, and every caller holds _sync, so no two writers
        // overlap.
        var current = Status;
        System.Threading.Volatile.Write(ref _status, new InventoryPageGateStatus(
            state, title,
            generation ?? current.Generation,
            headerChecks ?? current.HeaderChecks,
            innerRuns ?? current.InnerRuns,
            error
        ) {
            LastException = exception ?? current.LastException,
            Failures = current.Failures + (exception is null ? 0 : 1)
        });
    }

    /// <summary>
    /// Uses the full-frame viewport, the same shape that the inner-result check requires.
    /// </summary>
    private static LabelFrame Empty(CapturedFrame frame) =>
        LabelFrame.Empty(frame.FrameId, frame.Timestamp, frame.TargetId,
            new Viewport(0, 0, frame.Width, frame.Height));

    /// <summary>关闭门控；仅在拥有内层识别器时释放它。</summary>
    public void Dispose()
    {
        // Each resource is disposed even if an earlier one throws, and the inner recognizer only
        // when owned. The first exception is rethrown with its original stack after the state is
        // updated.
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            ClearRecognitionState();
            Exception? first = null;
            try { _headers.Dispose(); }
            catch (Exception exception) { first = exception; }
            try { _safeBox?.Dispose(); }
            catch (Exception exception) { first ??= exception; }
            if (_ownsInner)
            {
                try { _inner.Dispose(); }
                catch (Exception exception) { first ??= exception; }
            }
            TransitionTo(
                InventoryPageGateState.Waiting,
                generation: Status.Generation + 1
            );
            GC.SuppressFinalize(this);
            if (first is not null) ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    /// <summary>
    /// Capture geometry that must stay the same for a confirmed page to remain valid.
    /// </summary>
    private readonly record struct FrameScope(
        TargetId Target, int Width, int Height, uint Dpi, string? Monitor
    );
}
