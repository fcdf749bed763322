/*
 * Runs global keyboard shortcuts on a dedicated STA worker thread that owns a hidden message-only
 * window. The constructor starts that thread and waits for its dispatcher, and each registration
 * change is marshalled onto it through InvokeWorker, so the binding tables are changed on that
 * thread. Presses reach the worker two ways: as WM_HOTKEY messages in WndProc and as 8 ms polls of
 * physical key state. Both feed a per-action HotkeyPressGate. Accepted presses enter a bounded
 * queue and are handed one at a time to the owner window's dispatcher, which raises Pressed, while
 * a generation counter discards queued presses whenever bindings, suspension or worker health
 * change.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using InputKey = System.Windows.Input.Key;
using KeyInterop = System.Windows.Input.KeyInterop;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace BrineVel.App;

/// <summary>
/// Two threads meet here. The worker runs WndProc, polling and every registration command. The
/// owner window's thread runs DeliverOne. Dispose may be called from either thread.
/// </summary>
internal sealed class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Win32 WM_HOTKEY message, posted to the hidden window when a registered chord is pressed.
    /// </summary>
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Dispatcher of the window given to the constructor; Pressed is raised only from DeliverOne,
    /// which is queued on this dispatcher.
    /// </summary>
    private readonly Dispatcher _ownerDispatcher;
    private readonly IHotkeyRegistrationApi _registrationApi;
    private readonly Thread _thread;
    private readonly Dispatcher _workerDispatcher;
    /// <summary>
    /// Guards _pending and _deliveryScheduled, which the worker fills and the owner thread drains.
    /// </summary>
    private readonly object _deliveryLock = new();
    private readonly Queue<PendingPress> _pending = [];
    private HwndSource? _source;
    private DispatcherTimer? _compatibilityTimer;
    /// <summary>
    /// _registered holds bindings currently held with Windows, and _configured holds what the
    /// caller asked for. They differ while suspended, after a failed registration or release, and
    /// part way through ApplyCore.
    /// </summary>
    private Dictionary<ShortcutAction, ShortcutBinding> _registered = new();
    private Dictionary<ShortcutAction, ShortcutBinding> _configured = new();
    private readonly Dictionary<ShortcutAction, HotkeyRegistrationResult> _registrationErrors = new();
    /// <summary>
    /// Snapshot rebuilt by UpdateSampling on the worker and read without a lock by
    /// GetBindingStatuses.
    /// </summary>
    private HotkeyBindingStatus[] _statuses = [];
    /// <summary>
    /// Native hotkey id per action; an entry stays as long as Windows still holds that id,
    /// including after a failed release.
    /// </summary>
    private readonly Dictionary<ShortcutAction, int> _nativeIds = new();
    private readonly Dictionary<ShortcutAction, HotkeyPressGate> _presses = new();
    /// <summary>
    /// True while a DeliverOne is queued on the owner dispatcher, so at most one is outstanding.
    /// </summary>
    private bool _deliveryScheduled;
    private volatile bool _suspended;
    /// <summary>
    /// Kept as an int so Dispose can flip it once with Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    private int _registeredCount;
    private int _lastRegistrationError;
    private volatile string? _workerError;
    /// <summary>
    /// Next id passed to the registration API; Register restarts here after 0xBFFF, the top of the
    /// id range RegisterHotKey accepts from applications.
    /// </summary>
    private int _nextNativeId = 0x4d10;
    /// <summary>
    /// Bumped by InvalidateDelivery; presses stamped with an older value are dropped in DeliverOne.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Tick of the previous poll, or 0 after UpdateSampling so the next poll records no gap.
    /// </summary>
    private long _lastSampleAt;
    private long _nativeMessages;
    private long _sampledPresses;
    private long _deliveredPresses;
    private long _expiredPresses;
    private long _queueOverflow;
    private long _maximumSampleGap;
    private long _maximumDispatchDelay;
    /// <summary>
    /// Raised on the owner dispatcher's thread with one action per delivery.
    /// </summary>
    public event Action<ShortcutAction>? Pressed;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern int GetMessageTime();

    public GlobalHotkeyService(nint windowHandle)
        : this(windowHandle, registrationApi: null)
    {
    }

    /// <summary>
    /// Without an injected API the Windows implementation is used. The handle must belong to an
    /// HwndSource, otherwise no owner dispatcher can be found and construction throws.
    /// </summary>
    internal GlobalHotkeyService(nint windowHandle, IHotkeyRegistrationApi? registrationApi)
    {
        _registrationApi = registrationApi ?? new WindowsHotkeyRegistrationApi();
        _ownerDispatcher = HwndSource.FromHwnd(windowHandle)?.Dispatcher
            ?? throw new InvalidOperationException("无法连接窗口消息源。");
        // The worker completes this with its own dispatcher once the hidden window and polling
        // timer exist.
        var ready = new TaskCompletionSource<Dispatcher>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _thread = new Thread(() => RunMessageLoop(ready))
        {
            IsBackground = true,
            Name = "BrineVel shortcuts",
        };
        // WPF windows and dispatchers need an STA thread.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        if (!ready.Task.Wait(TimeSpan.FromSeconds(5)))
        {
            _workerError = "快捷键监听线程启动超时，请重启助手。";
            // TrySetCanceled fails if the worker has just set its result; that dispatcher is then
            // running, so it is told to shut down. RunMessageLoop in turn returns without running
            // its loop when its TrySetResult loses to this cancel.
            if (!ready.TrySetCanceled() && ready.Task.IsCompletedSuccessfully)
                ready.Task.Result.BeginInvokeShutdown(DispatcherPriority.Send);
            throw new InvalidOperationException(_workerError);
        }
        // Task.Wait rethrows a faulted startup as AggregateException before this point, so the
        // task has succeeded here.
        _workerDispatcher = ready.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each counter is read separately, so the snapshot is not one atomic view across counters.
    /// </summary>
    public HotkeyDiagnostics GetDiagnostics() => new(
        _thread.IsAlive, _suspended, Volatile.Read(ref _registeredCount),
        Interlocked.Read(ref _nativeMessages), Interlocked.Read(ref _sampledPresses),
        Interlocked.Read(ref _deliveredPresses), Interlocked.Read(ref _expiredPresses),
        Interlocked.Read(ref _queueOverflow), Interlocked.Read(ref _maximumSampleGap),
        Interlocked.Read(ref _maximumDispatchDelay), Volatile.Read(ref _lastRegistrationError),
        _workerError);

    /// <summary>
    /// When the service is disposed, broken or its thread has ended, the last snapshot is returned
    /// with every binding marked unregistered and carrying the worker error or a generic stop
    /// message.
    /// </summary>
    public IReadOnlyList<HotkeyBindingStatus> GetBindingStatuses()
    {
        var statuses = Volatile.Read(ref _statuses);
        return Volatile.Read(ref _disposed) == 0
            && _workerError is null
            && _thread.IsAlive
            ? statuses.ToArray()
            : statuses.Select(state => state with
            {
                IsRegistered = false,
                Error = _workerError ?? "快捷键监听已停止。",
            }).ToArray();
    }

    /// <summary>
    /// Checks a whole binding set without touching Windows and returns the first bad entry in
    /// dictionary order. For example, two actions both mapped to Ctrl+Alt+R make the first
    /// enumerated one fail, naming the other as ConflictingAction.
    /// </summary>
    public static HotkeyRegistrationResult Validate(
        IReadOnlyDictionary<ShortcutAction, ShortcutBinding> bindings)
    {
        foreach (var pair in bindings)
        {
            if (!Enum.IsDefined(pair.Key) || !IsValid(pair.Value))
                return InvalidBinding(pair.Key, pair.Value);
            var conflict = bindings.FirstOrDefault(candidate =>
                candidate.Key != pair.Key && candidate.Value == pair.Value);
            // FirstOrDefault yields a default pair when nothing conflicts, so inequality with that
            // default means a real conflict was found.
            if (!conflict.Equals(default(KeyValuePair<ShortcutAction, ShortcutBinding>)))
                return new HotkeyRegistrationResult(
                    false, $"{pair.Value.DisplayText} 与“{ActionName(conflict.Key)}”冲突。",
                    conflict.Key);
        }
        return new HotkeyRegistrationResult(true);
    }

    public HotkeyRegistrationResult TryApply(
        IReadOnlyDictionary<ShortcutAction, ShortcutBinding> bindings)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The copy keeps later edits to the caller's dictionary away from the worker, which stores
        // it as _configured.
        var copy = bindings.ToDictionary(pair => pair.Key, pair => pair.Value);
        return InvokeWorker(() => ApplyCore(copy));
    }

    public HotkeyRegistrationResult TryChange(
        ShortcutAction action, ShortcutBinding binding)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Bad input is rejected on the calling thread without a worker round trip.
        if (!Enum.IsDefined(action) || !IsValid(binding))
            return InvalidBinding(action, binding);
        return InvokeWorker(() => ChangeCore(action, binding));
    }

    public HotkeyRegistrationResult SetSuspended(bool suspended)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return InvokeWorker(() =>
        {
            // Repeating a suspend still retries releasing native ids left over from an earlier
            // failed release; repeating a resume only reports the current state.
            if (_suspended == suspended)
            {
                if (!suspended || _nativeIds.Count == 0) return RegistrationResult();
                var unloaded = UnregisterNativeHandles();
                ResetPresses();
                UpdateSampling();
                return unloaded;
            }
            _suspended = suspended;
            // Resuming re-registers every configured binding, because suspending emptied
            // _registered.
            if (!suspended) return ReconcileRegistrations();
            var released = UnregisterNativeHandles();
            ResetPresses();
            UpdateSampling();
            return released;
        });
    }

    /// <summary>
    /// Runs the command synchronously on the worker at Send priority and blocks the caller for up
    /// to two seconds. A timeout or exception marks the worker broken for good: pending presses are
    /// dropped and its dispatcher shut down, so later calls fail at the first check.
    /// </summary>
    private HotkeyRegistrationResult InvokeWorker(
        Func<HotkeyRegistrationResult> command)
    {
        if (_workerError is not null || !_thread.IsAlive || _workerDispatcher.HasShutdownStarted)
            return new HotkeyRegistrationResult(
                false, _workerError ?? "快捷键监听已停止，请重启助手。");
        try
        {
            var operation = _workerDispatcher.InvokeAsync(command, DispatcherPriority.Send);
            if (operation.Task.Wait(TimeSpan.FromSeconds(2))) return operation.Task.GetAwaiter().GetResult();
            // Abort only keeps the command from running if it has not started yet.
            operation.Abort();
            _workerError = "快捷键监听线程未响应，请重启助手。";
        }
        catch (Exception ex)
        {
            _workerError = $"快捷键监听异常（{ex.GetBaseException().GetType().Name}），请重启助手。";
        }
        InvalidateDelivery();
        if (!_workerDispatcher.HasShutdownStarted)
            _workerDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
        return new HotkeyRegistrationResult(false, _workerError);
    }

    public void Dispose()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        InvalidateDelivery();
        if (!_workerDispatcher.HasShutdownStarted)
            _workerDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
        // Joining is skipped on the worker itself, which would wait on its own exit. A join
        // timeout is recorded only if no earlier error exists.
        if (!ReferenceEquals(Thread.CurrentThread, _thread)
            && !_thread.Join(TimeSpan.FromSeconds(2))
            && _workerError is null)
        {
            _workerError = "快捷键监听线程关闭超时。";
        }
    }

    private void RunMessageLoop(TaskCompletionSource<Dispatcher> ready)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        try
        {
            // ParentWindow -3 is HWND_MESSAGE, so this is a message-only window that receives
            // WM_HOTKEY without being shown.
            _source = new HwndSource(new HwndSourceParameters("BrineVel shortcuts")
            {
                ParentWindow = new IntPtr(-3),
                Width = 0,
                Height = 0,
                WindowStyle = 0,
            });
            _source.AddHook(WndProc);
            // Polling timer at Input priority; UpdateSampling enables it only while at least one
            // binding is active.
            _compatibilityTimer = new DispatcherTimer(
                DispatcherPriority.Input, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(8) };
            _compatibilityTimer.Tick += PollRegisteredKeys;
            // Fails only when the constructor already timed out and cancelled; the loop is then
            // skipped and cleanup below still runs.
            if (!ready.TrySetResult(dispatcher)) return;
            Dispatcher.Run();
        }
        catch (Exception ex)
        {
            RuntimeLog.Write(RuntimeLogEvent.HotkeyFailed, RuntimeLogLevel.Error,
                details: null, exception: ex);
            _workerError = $"快捷键监听异常（{ex.GetType().Name}），请重启助手。";
            InvalidateDelivery();
            // During startup the exception goes to the waiting constructor; after startup it is
            // only traced.
            if (!ready.TrySetException(ex))
                Trace.TraceError("Shortcut worker stopped: {0}", ex.GetType().Name);
        }
        finally
        {
            if (_compatibilityTimer is not null)
            {
                _compatibilityTimer.Stop();
                _compatibilityTimer.Tick -= PollRegisteredKeys;
            }
            if (_source is not null && !_source.IsDisposed)
            {
                UnregisterNativeHandles();
                _source.RemoveHook(WndProc);
                _source.Dispose();
            }
            // Zeroed so diagnostics no longer show active bindings once the worker has stopped.
            Volatile.Write(ref _registeredCount, 0);
            if (!dispatcher.HasShutdownStarted) dispatcher.InvokeShutdown();
        }
    }

    /// <summary>
    /// Releases registrations that the new set drops or changes, then adopts the set as _configured
    /// and reconciles. If a release fails, _configured is not replaced, the old bindings are
    /// reconciled again and the release error is returned.
    /// </summary>
    private HotkeyRegistrationResult ApplyCore(
        Dictionary<ShortcutAction, ShortcutBinding> bindings)
    {
        foreach (var current in _registered.ToArray())
        {
            if ((!bindings.TryGetValue(current.Key, out var next) || next != current.Value)
                && !UnregisterAction(current.Key))
            {
                var error = _registrationErrors[current.Key];
                ReconcileRegistrations();
                return error;
            }
        }
        _configured = bindings;
        // Errors for actions no longer configured are discarded.
        foreach (var action in _registrationErrors.Keys.Except(bindings.Keys).ToArray())
            _registrationErrors.Remove(action);
        return ReconcileRegistrations();
    }

    /// <summary>
    /// Brings native registrations in line with _configured in action order. Invalid or conflicting
    /// entries are released and get an error. Entries already registered as configured keep their
    /// handle, and others are released and registered afresh; a failed release keeps its error and
    /// skips registering. Nothing is registered while suspended. Press gates and sampling are
    /// rebuilt on every call.
    /// </summary>
    private HotkeyRegistrationResult ReconcileRegistrations()
    {
        if (!_suspended)
        {
            foreach (var configured in _configured.OrderBy(pair => pair.Key))
            {
                var candidate = ValidateCandidate(configured.Key, configured.Value);
                if (!candidate.Success)
                {
                    UnregisterAction(configured.Key);
                    _registrationErrors[configured.Key] = candidate;
                    continue;
                }
                if (_registered.TryGetValue(configured.Key, out var registered)
                    && registered == configured.Value)
                {
                    _registrationErrors.Remove(configured.Key);
                    continue;
                }
                if (!UnregisterAction(configured.Key)) continue;
                if (Register(configured.Key, configured.Value, out var error))
                {
                    _registered[configured.Key] = configured.Value;
                    _registrationErrors.Remove(configured.Key);
                }
                else
                    _registrationErrors[configured.Key] = NativeFailure(
                        configured.Key, configured.Value, error);
            }
        }
        ResetPresses();
        UpdateSampling();
        return RegistrationResult();
    }

    /// <summary>
    /// Replaces one action's binding. If the new chord cannot be registered, the previous
    /// configured binding is registered again when not suspended, and _configured is left as it
    /// was.
    /// </summary>
    private HotkeyRegistrationResult ChangeCore(
        ShortcutAction action, ShortcutBinding binding)
    {
        var candidate = ValidateCandidate(action, binding);
        if (!candidate.Success) return candidate;
        if (_registered.TryGetValue(action, out var registered) && registered == binding)
            return new HotkeyRegistrationResult(true);
        _configured.TryGetValue(action, out var previous);
        if (!UnregisterAction(action)) return _registrationErrors[action];
        if (!Register(action, binding, out var error))
        {
            var failure = NativeFailure(action, binding, error);
            if (!_suspended && previous is not null)
            {
                if (Register(action, previous, out var restore))
                {
                    _registered[action] = previous;
                    _registrationErrors.Remove(action);
                }
                else
                    _registrationErrors[action] = NativeFailure(action, previous, restore);
            }
            ResetPresses();
            UpdateSampling();
            return failure;
        }
        _registered[action] = binding;
        // While suspended a successful registration is released again at once, so suspension holds
        // no native ids. If that release fails, the entry stays in _registered and _configured is
        // not updated.
        if (_suspended && !UnregisterAction(action))
        {
            _registered[action] = binding;
            UpdateSampling();
            return _registrationErrors[action];
        }
        _configured[action] = binding;
        _registrationErrors.Remove(action);
        ResetPresses();
        UpdateSampling();
        return new HotkeyRegistrationResult(true);
    }

    /// <summary>
    /// Same checks as Validate for one binding, compared against the other actions in _configured.
    /// </summary>
    private HotkeyRegistrationResult ValidateCandidate(
        ShortcutAction action, ShortcutBinding binding)
    {
        if (!Enum.IsDefined(action) || !IsValid(binding))
            return InvalidBinding(action, binding);
        foreach (var current in _configured)
        {
            if (current.Key != action && current.Value == binding)
                return new HotkeyRegistrationResult(
                    false, $"“{ActionName(action)}”的 {binding.DisplayText} 与“{ActionName(current.Key)}”冲突。",
                    action);
        }
        return new HotkeyRegistrationResult(true);
    }

    private static HotkeyRegistrationResult InvalidBinding(
        ShortcutAction action, ShortcutBinding binding) =>
        new(false,
            $"“{ActionName(action)}”的 {binding.DisplayText} " +
            (binding.Key == InputKey.F12
                ? "是 Windows 保留的调试键。"
                : "不是可录入的快捷键。"), action);

    private HotkeyRegistrationResult NativeFailure(
        ShortcutAction action, ShortcutBinding binding, int error)
    {
        Volatile.Write(ref _lastRegistrationError, error);
        // 1409 is the Win32 code for a hotkey already registered by someone else.
        var reason = error == 1409 ? "已被系统或其他程序占用" : "无法向 Windows 注册";
        return new HotkeyRegistrationResult(
            false, $"“{ActionName(action)}”的 {binding.DisplayText} {reason}（Windows 错误 {error}）。",
            action, error);
    }

    /// <summary>
    /// Suspension counts as success even with errors recorded. Otherwise all errors are joined in
    /// action order, and the first one supplies the conflicting action and native code.
    /// </summary>
    private HotkeyRegistrationResult RegistrationResult()
    {
        if (_suspended || _registrationErrors.Count == 0)
            return new HotkeyRegistrationResult(true, null, null, null, true);
        var errors = _registrationErrors.OrderBy(pair => pair.Key)
            .Select(pair => pair.Value).ToArray();
        return new HotkeyRegistrationResult(
            false, string.Join(" ", errors.Select(error => error.Error)),
            errors[0].ConflictingAction, errors[0].NativeErrorCode, true);
    }

    private bool Register(ShortcutAction action, ShortcutBinding binding, out int error)
    {
        if (_nextNativeId > 0xbfff) _nextNativeId = 0x4d10;
        // Ids run 0x4D10, 0x4D11 and so on up to 0xBFFF, then restart at 0x4D10.
        var nativeId = _nextNativeId++;
        if (!_registrationApi.Register(
            _source!.Handle, nativeId, NativeModifiers(binding.Modifiers),
            (uint)KeyInterop.VirtualKeyFromKey(binding.Key), out error))
            return false;
        error = 0;
        _nativeIds[action] = nativeId;
        return true;
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmHotkey || Volatile.Read(ref _disposed) != 0
            || _suspended || _workerError is not null)
            return IntPtr.Zero;
        foreach (var pair in _nativeIds)
        {
            // wParam carries the hotkey id. A press is taken only for an action whose native
            // registration still matches its configured binding and has no recorded error.
            if (pair.Value != wParam.ToInt32()
                || !_registered.TryGetValue(pair.Key, out var binding)
                || _configured.GetValueOrDefault(pair.Key) != binding
                || _registrationErrors.ContainsKey(pair.Key))
                continue;
            handled = true;
            // For WM_HOTKEY the low word of lParam holds the modifier flags and the high word the
            // virtual key. MOD_NOREPEAT is not reported back, so it is masked out of the expected
            // value.
            var packed = (uint)lParam.ToInt64();
            if ((int)(packed >> 16) != KeyInterop.VirtualKeyFromKey(binding.Key)
                || (packed & 0xffffu) != (NativeModifiers(binding.Modifiers) & ~0x4000u))
                return IntPtr.Zero;
            Interlocked.Increment(ref _nativeMessages);
            var observed = Environment.TickCount64;
            // GetMessageTime is a 32-bit tick, so the gap is taken modulo 2^32. If observed is
            // 0x1_0000_0005 and the message time is 2, the unsigned gap is 3 and eventAt becomes
            // 0x1_0000_0002.
            var eventAt = observed - unchecked((uint)(observed - GetMessageTime()));
            // The gate gets the message time, the receive time and the current physical state of
            // the chord.
            if (_presses[pair.Key].NativeMessage(
                eventAt, observed, IsPressed(binding)))
                QueuePress(pair.Key, observed);
            break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs on each timer tick on the worker. It records the largest gap between ticks, then feeds
    /// the physical state of each active chord to that action's gate and queues a press when the
    /// gate reports one.
    /// </summary>
    private void PollRegisteredKeys(object? sender, EventArgs e)
    {
        if (Volatile.Read(ref _disposed) != 0 || _suspended || _workerError is not null) return;
        var now = Environment.TickCount64;
        if (_lastSampleAt != 0)
            SetMaximum(ref _maximumSampleGap, now - _lastSampleAt);
        _lastSampleAt = now;
        foreach (var pair in _registered)
        {
            if (!_nativeIds.ContainsKey(pair.Key)
                || _configured.GetValueOrDefault(pair.Key) != pair.Value
                || _registrationErrors.ContainsKey(pair.Key))
                continue;
            var pressed = IsPressed(pair.Value);
            // Time is read again per binding so each sample carries its own tick.
            now = Environment.TickCount64;
            if (_presses[pair.Key].Observe(pressed, now))
            {
                Interlocked.Increment(ref _sampledPresses);
                QueuePress(pair.Key, now);
            }
        }
    }

    private void QueuePress(ShortcutAction action, long now)
    {
        lock (_deliveryLock)
        {
            if (Volatile.Read(ref _disposed) != 0 || _workerError is not null) return;
            // The queue holds at most 16 presses; when it is full the oldest one is dropped and
            // counted as overflow.
            if (_pending.Count == 16)
            {
                _pending.Dequeue();
                Interlocked.Increment(ref _queueOverflow);
            }
            // The current generation is stamped so a later reset can invalidate this press.
            _pending.Enqueue(new PendingPress(
                action, now, Interlocked.Read(ref _generation)));
            ScheduleDelivery();
        }
    }

    /// <summary>
    /// Callers hold _deliveryLock. Nothing is scheduled once the owner dispatcher is shutting down.
    /// </summary>
    private void ScheduleDelivery()
    {
        if (_deliveryScheduled || _pending.Count == 0 || _ownerDispatcher.HasShutdownStarted)
            return;
        _deliveryScheduled = true;
        _ownerDispatcher.BeginInvoke(DispatcherPriority.Send, new Action(DeliverOne));
    }

    /// <summary>
    /// Runs on the owner thread, takes one press and raises Pressed unless the press has gone
    /// stale.
    /// </summary>
    private void DeliverOne()
    {
        PendingPress? press;
        lock (_deliveryLock)
        {
            _deliveryScheduled = false;
            press = _pending.Count == 0 ? null : _pending.Dequeue();
        }
        try
        {
            // Presses from an older generation, or arriving while disposed, suspended or broken,
            // are dropped silently.
            if (press is null || Volatile.Read(ref _disposed) != 0
                || _suspended
                || _workerError is not null
                || press.Generation != Interlocked.Read(ref _generation))
                return;
            var delay = Environment.TickCount64 - press.Timestamp;
            SetMaximum(ref _maximumDispatchDelay, delay);
            // A press stamped at tick 10000 and handled at 11600 is 1600 ms late, so it is counted
            // as expired and not raised.
            if (delay > 1_500)
            {
                Interlocked.Increment(ref _expiredPresses);
                return;
            }
            Interlocked.Increment(ref _deliveredPresses);
            Pressed?.Invoke(press.Action);
        }
        finally
        {
            // Rescheduling in finally keeps the queue draining even if a Pressed handler throws.
            lock (_deliveryLock) ScheduleDelivery();
        }
    }

    private void InvalidateDelivery()
    {
        // The bump also makes an already dequeued press fail its generation check in DeliverOne.
        Interlocked.Increment(ref _generation);
        lock (_deliveryLock) _pending.Clear();
    }

    /// <summary>
    /// Rebuilds a gate for each registered action, seeded with the current tick and whether its
    /// chord is held right now.
    /// </summary>
    private void ResetPresses()
    {
        InvalidateDelivery();
        _presses.Clear();
        var now = Environment.TickCount64;
        foreach (var registration in _registered)
            _presses[registration.Key] = new HotkeyPressGate(
                now, IsPressed(registration.Value));
    }

    /// <summary>
    /// Recounts active bindings, switches polling on or off to match, and publishes a new status
    /// snapshot.
    /// </summary>
    private void UpdateSampling()
    {
        _lastSampleAt = 0;
        var activeCount = _suspended ? 0
            : _registered.Count(pair => _nativeIds.ContainsKey(pair.Key)
                && _configured.GetValueOrDefault(pair.Key) == pair.Value
                && !_registrationErrors.ContainsKey(pair.Key));
        Volatile.Write(ref _registeredCount, activeCount);
        _compatibilityTimer!.IsEnabled = activeCount > 0;
        // IsRegistered is true only when not suspended and the native id is held for exactly the
        // configured binding.
        Volatile.Write(ref _statuses, _configured.OrderBy(pair => pair.Key)
            .Select(pair => new HotkeyBindingStatus(
                pair.Key,
                pair.Value,
                !_suspended
                    && _nativeIds.ContainsKey(pair.Key)
                    && _registered.GetValueOrDefault(pair.Key) == pair.Value,
                _registrationErrors.GetValueOrDefault(pair.Key)?.Error,
                _registrationErrors.GetValueOrDefault(pair.Key)?.NativeErrorCode)).ToArray());
        if (_registrationErrors.Count == 0)
            Volatile.Write(ref _lastRegistrationError, 0);
    }

    /// <summary>
    /// Requires the exact modifier set: holding Ctrl+Shift+K for a Ctrl+K binding counts as not
    /// pressed. 0x12, 0x11 and 0x10 are VK_MENU, VK_CONTROL and VK_SHIFT, and 0x5B and 0x5C are the
    /// left and right Windows keys, merged into one flag.
    /// </summary>
    private static bool IsPressed(ShortcutBinding binding)
    {
        if (!IsKeyDown(KeyInterop.VirtualKeyFromKey(binding.Key))) return false;
        var modifiers = ModifierKeys.None;
        if (IsKeyDown(0x12)) modifiers |= ModifierKeys.Alt;
        if (IsKeyDown(0x11)) modifiers |= ModifierKeys.Control;
        if (IsKeyDown(0x10)) modifiers |= ModifierKeys.Shift;
        if (IsKeyDown(0x5b) || IsKeyDown(0x5c)) modifiers |= ModifierKeys.Windows;
        return modifiers == binding.Modifiers;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down.
    /// </summary>
    private static bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// Tries every action even after a failure and returns the first failure it met.
    /// </summary>
    private HotkeyRegistrationResult UnregisterNativeHandles()
    {
        HotkeyRegistrationResult? failure = null;
        foreach (var action in _nativeIds.Keys.ToArray())
        {
            if (!UnregisterAction(action) && failure is null)
                failure = _registrationErrors[action];
        }
        return failure ?? new HotkeyRegistrationResult(true);
    }

    /// <summary>
    /// Returns false only when Windows refuses to release the id; the id and the _registered entry
    /// then remain and an error is recorded. Otherwise the action leaves _registered whether or not
    /// it had a native id.
    /// </summary>
    private bool UnregisterAction(ShortcutAction action)
    {
        if (_nativeIds.TryGetValue(action, out var nativeId))
        {
            if (!_registrationApi.Unregister(_source!.Handle, nativeId, out var error))
            {
                Volatile.Write(ref _lastRegistrationError, error);
                _registrationErrors[action] =
                    new HotkeyRegistrationResult(
                        false,
                        $"“{ActionName(action)}”的 {_registered.GetValueOrDefault(action)?.DisplayText} 未能释放（Windows 错误 {error}）。",
                        action, error);
                return false;
            }
            _nativeIds.Remove(action);
        }
        _registered.Remove(action);
        return true;
    }

    /// <summary>
    /// Lock-free maximum: it stops when value is no larger than the stored one, and retries while
    /// another thread changed the target between the read and the compare-exchange.
    /// </summary>
    private static void SetMaximum(ref long target, long value)
    {
        long observed;
        do
        {
            observed = Interlocked.Read(ref target);
            if (value <= observed) return;
        } while (Interlocked.CompareExchange(ref target, value, observed) != observed);
    }

    /// <summary>
    /// Rejects undefined keys, bare modifier keys, Escape, F12 and IME or system pseudo-keys. It
    /// also rejects any modifier beyond Ctrl, Alt, Shift and Windows, and keys whose virtual-key
    /// code falls outside 1 to 254.
    /// </summary>
    private static bool IsValid(ShortcutBinding binding)
    {
        if (!Enum.IsDefined(binding.Key) || binding.Key is InputKey.None
            or InputKey.Escape or InputKey.LWin or InputKey.RWin or InputKey.F12
            or InputKey.LeftShift or InputKey.RightShift or InputKey.LeftCtrl
            or InputKey.RightCtrl or InputKey.LeftAlt or InputKey.RightAlt
            or InputKey.ImeProcessed or InputKey.System or InputKey.DeadCharProcessed)
            return false;
        if ((binding.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Alt
            | ModifierKeys.Shift | ModifierKeys.Windows)) != 0)
            return false;
        var virtualKey = KeyInterop.VirtualKeyFromKey(binding.Key);
        return virtualKey is > 0 and < 255;
    }

    /// <summary>
    /// Display names for messages; unknown actions fall back to the enum name.
    /// </summary>
    internal static string ActionName(ShortcutAction action) => action switch
    {
        ShortcutAction.ToggleRecognition => "识别总开关",
        ShortcutAction.ToggleOverlay => "悬浮层显示/隐藏",
        ShortcutAction.ClearResults => "清除或刷新识别结果",
        _ => action.ToString(),
    };

    /// <summary>
    /// Maps to the RegisterHotKey flags MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN; Ctrl+Shift
    /// gives 0x0002 | 0x0004 | 0x4000 = 0x4006.
    /// </summary>
    private static uint NativeModifiers(ModifierKeys modifiers) =>
        (modifiers.HasFlag(ModifierKeys.Alt) ? 0x0001u : 0)
        | (modifiers.HasFlag(ModifierKeys.Control) ? 0x0002u : 0)
        | (modifiers.HasFlag(ModifierKeys.Shift) ? 0x0004u : 0)
        | (modifiers.HasFlag(ModifierKeys.Windows) ? 0x0008u : 0)
        // Prevent key auto-repeat from opening one press gesture per repeat.
        | 0x4000u;

    /// <summary>
    /// Generation ties each queued press to the delivery state it was raised under.
    /// </summary>
    private sealed record PendingPress(
        ShortcutAction Action, long Timestamp, long Generation);
}
