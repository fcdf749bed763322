/*
 * Runs recognition through a RecognitionWorker that checks each start against a
 * RecognitionAuthorizer, prices items from a shared VerifiedPriceCatalog kept current from a
 * signed feed, and raises Changed, which the window renders as status lines on the UI thread. The
 * recognizer itself comes from model preparation, which calls CreateRecognitionSessionAsync with
 * an unlocked package. Global shortcuts are registered only once the window handle exists;
 * capturing a new binding suspends them, validates the candidate set, and then re-applies it.
 * StopRecognition, called from OnClosed, tears down hotkeys, worker, price loop and reader in that
 * order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using BrineVel.Auth;
using BrineVel.Core;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Pipeline;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// The main window's recognition part: the worker that captures the game, recognises and prices
/// the items and draws the overlay, its status lines, and the global shortcuts.
/// </summary>
public partial class MainWindow
{
    private readonly VerifiedPriceCatalog _prices = new();
    /// <summary>
    /// Assigned in InitializeRecognition, which the constructor calls before anything reads it.
    /// </summary>
    private RecognitionAuthorizer _recognitionAuthorizer = null!;
    private RecognitionWorker _worker = null!;
    private GlobalHotkeyService? _hotkeys;
    private ShortcutAction? _capturingShortcut;
    /// <summary>The shortcuts bound in this run; none until the user sets one.</summary>
    private Dictionary<ShortcutAction, ShortcutBinding> _shortcuts = [];
    /// <summary>The signed price feed, read as the economy's signed source reads it.</summary>
    private SignedPriceEconomySource.LiveReader? _priceReader;
    /// <summary>Keeps the recognition prices current every five minutes while the window is open.</summary>
    private readonly CancellationTokenSource _priceRefreshStop = new();

    private WgcCaptureSession? _capture => _worker.Capture;
    private InventoryPageGatedRecognizer? _pageGate => _worker.PageGate;
    private RecognitionLifecycleState _lifecycle => _worker.Lifecycle;
    /// <summary>The recognizer the model preparation built; the account runtime reports its model.</summary>
    private IDisposable? _recognizer => _models.Current;

    private void InitializeRecognition()
    {
        // Model state is read through a lambda, so each evaluation sees the current model, not the
        // state at construction.
        _recognitionAuthorizer = new RecognitionAuthorizer(_accountRuntime.Session, () => _models.ModelState);
        _priceReader = new SignedPriceEconomySource.LiveReader(Path.Combine(_localRoot, "recognition"));
        _worker = new RecognitionWorker(_recognitionAuthorizer.Evaluate, _prices, _priceReader.RefreshAsync);
        // Changed can be raised off the UI thread, so the status update is queued on the
        // dispatcher.
        _worker.Changed += () => Dispatcher.BeginInvoke(UpdateRecognitionStatus);
        // The loop runs until _priceRefreshStop is cancelled in StopRecognition.
        new PriceAutoRefreshLoop(_worker.SynchronizePricesAsync).Start(_priceRefreshStop.Token);
        _models.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateRecognitionStatus);
        // Sign-out or a changed device stops recognition; the user starts it again.
        _accountRuntime.SecurityContextInvalidated += RecognitionSecurityInvalidated;
        // Hotkey registration needs the window handle, which exists only from SourceInitialized
        // onward.
        SourceInitialized += (_, _) =>
        {
            try
            {
                _hotkeys = new GlobalHotkeyService(new WindowInteropHelper(this).Handle);
                _hotkeys.Pressed += ShortcutPressed;
                _hotkeys.TryApply(_shortcuts);
            }
            catch (InvalidOperationException exception)
            {
                RuntimeLog.Write(RuntimeLogEvent.HotkeyFailed, RuntimeLogLevel.Warning, exception: exception);
            }
            UpdateShortcutButtons();
        };
        PreviewKeyDown += CaptureShortcutKey;
        UpdateRecognitionStatus();
    }

    private void RecognitionSecurityInvalidated(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => { if (!_closing) _worker.Stop(); });

    /// <summary>
    /// Builds the recognizer from the unlocked package for the model preparation; the bundle is
    /// copied into the runtime package before the preparation zeroes it.
    /// </summary>
    private static Task<IDisposable> CreateRecognitionSessionAsync(
        VerifiedEncryptedPackage package, DecryptedModelBundle bundle, CancellationToken cancellation)
    {
        var manifest = package.Manifest;
        var context = new EncryptedRuntimePackageContext(manifest.PackageId, manifest.PackageVersion, manifest.ModelVersion,
            manifest.Compatibility.ModelContractVersion, manifest.Compatibility.InputContractVersion,
            manifest.Compatibility.OutputContractVersion, manifest.Compatibility.ClassCount, package.ManifestSha256);
        // Each manifest file is paired with the bundle's bytes for the same ArtifactId, along with
        // its declared plaintext size and hash.
        var artifacts = manifest.Files.Select(file => new EncryptedRuntimeArtifact(file.ArtifactId, file.Role,
            file.PlaintextSizeBytes, file.PlaintextSha256, bundle.GetArtifact(file.ArtifactId))).ToArray();
        // The recognizer is built on the thread pool; the token only stops the work if it is
        // cancelled before the task starts.
        return Task.Run<IDisposable>(() => WindowsFrameRecognizer.CreateFromEncryptedRuntime(context, artifacts), cancellation);
    }

    private async void RecognitionToggle_Click(object sender, RoutedEventArgs e) =>
        await ToggleRecognitionAsync();

    private async Task ToggleRecognitionAsync()
    {
        // The same toggle stops a requested run or starts a new one, so buttons and shortcuts
        // share this path.
        if (_worker.IsRequested)
        {
            _worker.Stop();
            return;
        }
        // The current model is passed only as an IFrameRecognizer; if it is not one, the worker
        // receives null.
        await _worker.StartAsync(_models.Current as IFrameRecognizer);
    }

    private void UpdateRecognitionStatus()
    {
        if (_closing) return;
        var model = _models.Snapshot;
        var status = _worker.Status(model.IsReady, model.IsBusy);
        RecognitionStatusText.Text = string.Join(Environment.NewLine,
            $"识别：{status.Lifecycle.Text}", $"模型：{status.Model.Text}", $"游戏：{status.Game.Text}",
            $"价格：{status.Price.Text}", $"叠加层：{status.Overlay.Text}");
        // The refusal line is empty when the worker reports no refusal.
        RecognitionRefusalText.Text = _worker.Refusal?.Message ?? string.Empty;
        RecognitionToggleButton.Content = _worker.IsRequested ? "停止识别" : "开始识别";
        RecognitionOverlayButton.Content = _worker.OverlayEnabled ? "隐藏价格标签" : "显示价格标签";
    }

    private void RecognitionOverlay_Click(object sender, RoutedEventArgs e) =>
        _worker.OverlayEnabled = !_worker.OverlayEnabled;

    private void RecognitionClear_Click(object sender, RoutedEventArgs e) => _worker.ClearResults();

    private void ShortcutPressed(ShortcutAction action)
    {
        if (_closing) return;
        switch (action)
        {
            // Started without awaiting, because the hotkey callback is synchronous.
            case ShortcutAction.ToggleRecognition: _ = ToggleRecognitionAsync(); break;
            case ShortcutAction.ToggleOverlay: _worker.OverlayEnabled = !_worker.OverlayEnabled; break;
            case ShortcutAction.ClearResults: _worker.ClearResults(); break;
        }
    }

    /// <summary>A shortcut button starts capturing; the next key with its modifiers becomes the binding.</summary>
    private void Shortcut_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must parse as a ShortcutAction; clicking the button already capturing
        // cancels the capture.
        if (sender is not Button { Tag: string name } || !Enum.TryParse<ShortcutAction>(name, out var action)) return;
        if (_capturingShortcut == action)
        {
            CancelShortcutCapture();
            return;
        }
        _capturingShortcut = action;
        // Global hotkeys are suspended so that pressing an existing combination during capture
        // does not trigger its action.
        _hotkeys?.SetSuspended(true);
        UpdateShortcutButtons();
    }

    private void CaptureShortcutKey(object sender, KeyEventArgs e)
    {
        if (_capturingShortcut is not { } action) return;
        // Keys are marked handled so they do not reach other controls while a capture is active.
        e.Handled = true;
        // Alt combinations arrive as Key.System with the real key in SystemKey; Alt+F, for
        // example, yields F here.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            CancelShortcutCapture();
            return;
        }
        // Modifier keys alone wait for the key that completes the combination.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin) return;
        // A copy is validated, so a rejected combination leaves _shortcuts unchanged.
        var bindings = new Dictionary<ShortcutAction, ShortcutBinding>(_shortcuts)
        {
            [action] = new ShortcutBinding(key, Keyboard.Modifiers)
        };
        var result = GlobalHotkeyService.Validate(bindings);
        if (result.Success)
        {
            _shortcuts = bindings;
        }
        // A successful validation clears any earlier error text.
        ShortcutErrorText.Text = result.Error ?? string.Empty;
        CancelShortcutCapture();
        // If registration fails after validation, that error replaces the text, but _shortcuts
        // keeps the validated set.
        if (result.Success && _hotkeys?.TryApply(bindings) is { Success: false } applied)
            ShortcutErrorText.Text = applied.Error ?? string.Empty;
    }

    private void CancelShortcutCapture()
    {
        _capturingShortcut = null;
        _hotkeys?.SetSuspended(false);
        UpdateShortcutButtons();
    }

    private void UpdateShortcutButtons()
    {
        foreach (var button in ShortcutPanel.Children.OfType<Button>())
        {
            if (button.Tag is not string name || !Enum.TryParse<ShortcutAction>(name, out var action)) continue;
            // An unbound action has no entry and is shown as not set.
            var binding = _shortcuts.GetValueOrDefault(action);
            button.Content = $"{GlobalHotkeyService.ActionName(action)}：" +
                (_capturingShortcut == action ? "请按下快捷键（Esc 取消）" : binding?.DisplayText ?? "未设置");
        }
    }

    private void StopRecognition()
    {
        // Unsubscribed first, so an invalidation during teardown cannot queue a Stop on a disposed
        // worker.
        _accountRuntime.SecurityContextInvalidated -= RecognitionSecurityInvalidated;
        _hotkeys?.Dispose();
        _worker.Dispose();
        // The refresh loop is cancelled before the reader that the worker's refresh delegate uses
        // is disposed.
        _priceRefreshStop.Cancel();
        _priceReader?.Dispose();
    }
}
