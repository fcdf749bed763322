/*
 * Hosts the account screen: a sign-in or registration form while signed out, and a profile with
 * its authorized devices once signed in, with all account work delegated to AppAccountRuntime.
 * Button handlers run their work through RunAsync, whose _busy flag lets only one operation run at
 * a time and turns failures into feedback text. Profile snapshots come from the session and from
 * AccountChanged events; device lists come from separate reads that are kept only if the account
 * has not changed meanwhile. After CloseView, every entry point returns without touching the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrineVel.Auth;

namespace BrineVel.App;

public partial class AccountView : UserControl
{
    private readonly AppAccountRuntime _runtime;
    private readonly Func<Task<bool>>? _prepareModel;
    /// <summary>
    /// Cancels in-flight device and profile reads when the view closes; CloseView both cancels and
    /// disposes it.
    /// </summary>
    private readonly CancellationTokenSource _readLifetime = new();
    private bool _closed;
    private bool _initialized;
    private bool _busy;
    private string? _displayedAccount;
    /// <summary>
    /// Bumped whenever the displayed user id and current device id pair changes, so a device list
    /// fetched for an earlier account can be recognized and dropped.
    /// </summary>
    private int _accountGeneration;
    /// <summary>
    /// Incremented on every AccountChanged event, which may arrive off the UI thread, hence
    /// Interlocked here and Volatile reads in RefreshViewAsync.
    /// </summary>
    private int _runtimeRevision;
    private IReadOnlyList<ProductDevice>? _devices;
    /// <summary>
    /// The profile instance that _devices was seeded from; a reference change means a new profile
    /// object arrived and the cached list must be reset.
    /// </summary>
    private ProductProfile? _deviceSnapshotProfile;
    /// <summary>
    /// True only after a list returned by GetDevicesAsync has been applied for the current profile;
    /// a profile's embedded Devices are treated as possibly stale.
    /// </summary>
    private bool _hasCompleteDeviceList;

    internal AccountView(AppAccountRuntime runtime, Func<Task<bool>>? prepareModel = null)
    {
        _runtime = runtime;
        _prepareModel = prepareModel;
        InitializeComponent();
        // Applied before Loaded so the correct panel, sign-in or profile, is visible from the
        // first render.
        ApplyProfileSnapshot(_runtime.Session.Snapshot);
        _runtime.AccountChanged += AccountChanged;
        Loaded += AccountView_Loaded;
    }

    /// <summary>
    /// Idempotent teardown: unsubscribes, cancels pending reads and empties the password boxes so
    /// no secret stays in the visual tree.
    /// </summary>
    internal void CloseView()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        PersonalProfileEditor.CloseEditor();
        _runtime.AccountChanged -= AccountChanged;
        Loaded -= AccountView_Loaded;
        _readLifetime.Cancel();
        _readLifetime.Dispose();
        LoginPassword.Clear();
        RegisterPassword.Clear();
        RegisterPasswordConfirm.Clear();
    }

    /// <summary>
    /// Runs once per instance; device identity preparation runs on the thread pool, and devices are
    /// fetched only if a profile already exists. On success the progress text is cleared; on
    /// failure RunAsync shows the error.
    /// </summary>
    private async void AccountView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_initialized || _closed)
        {
            return;
        }

        _initialized = true;
        await RunAsync(async () =>
        {
            await Task.Run(_runtime.PrepareDeviceIdentity, _readLifetime.Token);
            if (!_closed)
            {
                await RefreshViewAsync(loadDevices: _runtime.Session.Snapshot.Profile is not null);
            }

            if (!_closed)
            {
                ClearFeedback();
            }
        });
    }

    private void AccountChanged(object? sender, ProductSessionSnapshot snapshot)
    {
        // Counted before the closed check so any refresh already awaiting devices sees a changed
        // revision and discards its result.
        Interlocked.Increment(ref _runtimeRevision);
        if (_closed || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_closed)
            {
                // Reads the session's current snapshot rather than the event argument, so when
                // several events queue up the latest state is what gets shown.
                ApplyProfileSnapshot(_runtime.Session.Snapshot);
            }
        });
    }

    /// <summary>
    /// Rebuilds the whole signed-in or signed-out display from a snapshot; a non-null devices
    /// argument marks the list as complete and authoritative.
    /// </summary>
    internal void ApplyProfileSnapshot(ProductSessionSnapshot snapshot, IReadOnlyList<ProductDevice>? devices = null)
    {
        if (_closed)
        {
            return;
        }

        var currentProfile = snapshot.Profile;
        PersonalProfileEditor.BindAccount(_runtime.Session, snapshot);
        // A new profile object, even for the same account, restarts the device cache from its
        // embedded list and marks usage as pending again.
        if (!ReferenceEquals(currentProfile, _deviceSnapshotProfile))
        {
            _deviceSnapshotProfile = currentProfile;
            _devices = currentProfile?.Devices;
            _hasCompleteDeviceList = false;
        }

        var displayedAccount = currentProfile is null ? null : currentProfile.UserId + "\n" + currentProfile.CurrentDeviceId;
        // Identity changes clear both the list and the selection so a device row of the previous
        // account cannot stay selected for unbinding.
        if (!string.Equals(_displayedAccount, displayedAccount, StringComparison.Ordinal))
        {
            _displayedAccount = displayedAccount;
            _accountGeneration++;
            _devices = null;
            DevicesList.SelectedItem = null;
        }

        ApplyAuthenticationVisibility(currentProfile is not null);
        var presentation = AccountProfilePresentation.From(snapshot, _runtime.Session.AuthorizationUtcNow);
        ProfileUsername.Text = presentation.Username;
        ProfileUsername.ToolTip = presentation.Username;
        ProfileLoginState.Text = presentation.LoginState;
        ProfileLoginState.Foreground = FindBrush(snapshot.IsAuthenticated ? "PrimaryBrush" : "WarningBrush");
        ProfileEntitlement.Text = presentation.Entitlement;
        ProfileEntitlement.Foreground = FindBrush(presentation.EntitlementActive ? "PrimaryBrush" : "WarningBrush");
        ProfileExpiry.Text = presentation.Expiry;
        if (currentProfile is null)
        {
            _devices = null;
            ProfileDeviceUsage.Text = "—";
            DevicesList.ItemsSource = null;
            NoDevicesText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Precedence is the freshly fetched list, then the cached one, then the profile's own
            // list.
            _devices = devices ?? _devices ?? currentProfile.Devices;
            if (devices is not null)
            {
                _hasCompleteDeviceList = true;
            }
            // Counts distinct device ids with status "active", ignoring case; two active entries
            // sharing one id count as 1.
            var activeCount = _devices
                .Where(device => string.Equals(device.Status, "active", StringComparison.OrdinalIgnoreCase))
                .Select(device => device.DeviceId)
                .Distinct(StringComparer.Ordinal)
                .Count();
            // Without a complete list the usage shows a pending text; with one and DeviceLimit 3,
            // two active devices read as "2 / 3"; a limit of 0 or less shows the count with a note
            // that no limit was provided.
            ProfileDeviceUsage.Text = !_hasCompleteDeviceList
                ? "用量待刷新"
                : currentProfile.DeviceLimit > 0 ? $"{activeCount} / {currentProfile.DeviceLimit} 台" : $"{activeCount} 台 · 上限未提供";
            // Selection is restored by device id because the presentation items are recreated on
            // every call.
            var selectedId = (DevicesList.SelectedItem as AccountDevicePresentation)?.Device.DeviceId;
            var items = AccountDevicePresentation.Create(_devices, currentProfile.CurrentDeviceId);
            DevicesList.ItemsSource = items;
            DevicesList.SelectedItem = items.FirstOrDefault(item => item.Device.DeviceId == selectedId);
            NoDevicesText.Text = _hasCompleteDeviceList ? "暂无已登记设备" : "设备列表待刷新";
            NoDevicesText.Visibility = items.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateEnabledState();
    }

    private async Task RefreshViewAsync(bool loadDevices)
    {
        if (_closed)
        {
            return;
        }

        var snapshot = _runtime.Session.Snapshot;
        ApplyProfileSnapshot(snapshot);
        if (!loadDevices || snapshot.Profile is null)
        {
            return;
        }

        // Generation, revision and profile are captured before the await and all rechecked
        // afterwards; any change means the fetched list may belong to another state and is
        // dropped. Fetch exceptions propagate to the caller.
        var generation = _accountGeneration;
        var revision = Volatile.Read(ref _runtimeRevision);
        var profile = snapshot.Profile;
        var devices = await _runtime.GetDevicesAsync(_readLifetime.Token);
        if (_closed)
        {
            return;
        }

        var current = _runtime.Session.Snapshot;
        if (generation != _accountGeneration ||
            revision != Volatile.Read(ref _runtimeRevision) ||
            !ReferenceEquals(current.Profile, profile) ||
            current.Profile?.UserId != profile.UserId ||
            current.Profile?.CurrentDeviceId != profile.CurrentDeviceId)
        {
            return;
        }
        ApplyProfileSnapshot(current, devices);
    }

    /// <summary>
    /// The password box is cleared before any await so it ends empty whether or not sign-in
    /// succeeds; the local copy is blanked on both paths.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed)
        {
            return;
        }

        var username = LoginUsername.Text;
        var password = LoginPassword.Password;
        LoginPassword.Clear();
        await RunAsync(async () =>
        {
            // Thrown inside RunAsync so the InvalidOperationException text appears verbatim as
            // feedback.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("请输入账号和密码。");
            }
            await _runtime.LoginAsync(username, password);
            password = string.Empty;
            await CompleteAuthenticationAsync("登录成功");
        });
        password = string.Empty;
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed)
        {
            return;
        }

        var username = RegisterUsername.Text;
        var agreed = ProtocolAgreement.IsChecked == true;
        var password = RegisterPassword.Password;
        var confirmation = RegisterPasswordConfirm.Password;
        RegisterPassword.Clear();
        RegisterPasswordConfirm.Clear();
        await RunAsync(async () =>
        {
            // Agreement is checked before validation, so an unchecked box is reported even when
            // other input is also invalid.
            if (!agreed)
            {
                throw new InvalidOperationException("请先确认账号与设备授权协议。");
            }
            var normalized = AccountRegistrationInput.ValidateAndNormalize(username, password, confirmation);
            // The normalized username is written back so the form shows exactly what was
            // registered.
            RegisterUsername.Text = normalized;
            await _runtime.RegisterAsync(normalized, password);
            password = confirmation = string.Empty;
            await CompleteAuthenticationAsync("注册成功");
        });
        password = confirmation = string.Empty;
    }

    /// <summary>
    /// Called only after a successful login or registration, so a device-list failure here is
    /// reported as a warning and does not turn the result into an error.
    /// </summary>
    private async Task CompleteAuthenticationAsync(string message)
    {
        if (_prepareModel is not null)
        {
            // Model preparation is started without awaiting; exceptions thrown synchronously or by
            // the task are both swallowed so they cannot affect the sign-in outcome.
            try { _ = ObserveOwnerPreparationAsync(_prepareModel()); } catch (Exception) { }
        }
        if (_closed)
        {
            return;
        }
        try
        {
            await RefreshViewAsync(loadDevices: true);
            if (!_closed)
            {
                SetFeedback(message + "。", "PrimaryBrush");
            }
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (Exception)
        {
            if (!_closed)
            {
                ApplyProfileSnapshot(_runtime.Session.Snapshot);
                SetFeedback(message + "，设备列表暂未刷新，可稍后重试。", "WarningBrush");
            }
        }
    }

    private static async Task ObserveOwnerPreparationAsync(Task<bool> preparation)
    {
        try { await preparation; } catch (Exception) { }
    }

    private async void RefreshProfile_Click(object sender, RoutedEventArgs e)
        => await RunAsync(async () =>
        {
            // Profile first, then devices, because RefreshViewAsync only fetches devices for the
            // snapshot's current profile.
            await _runtime.Session.RefreshProfileAsync(_readLifetime.Token);
            if (_closed)
            {
                return;
            }
            await RefreshViewAsync(loadDevices: true);
            if (!_closed)
            {
                SetFeedback("账号与设备状态已刷新。", "PrimaryBrush");
            }
        });

    private async void UnbindDevice_Click(object sender, RoutedEventArgs e)
    {
        // A row's button passes its item through Tag; otherwise the list selection is used.
        var device = (sender as Button)?.Tag as AccountDevicePresentation ?? DevicesList.SelectedItem as AccountDevicePresentation;
        if (_closed || _busy || device is null)
        {
            return;
        }

        // Captured before the modal dialog, during which AccountChanged events can still run;
        // StillCurrentAccount then confirms the same account is shown.
        var profile = _runtime.Session.Snapshot.Profile;
        var message = device.IsCurrent
            ? $"删除当前设备“{device.Name}”（{device.ShortId}）的授权后，将退出登录并停止识别。是否继续？"
            : $"是否删除设备“{device.Name}”（{device.ShortId}）的授权？该设备的登录与识别权限将被撤销，并释放设备名额。";
        if (!Confirm(message, "删除设备授权"))
        {
            return;
        }
        if (!StillCurrentAccount(profile))
        {
            return;
        }

        await RunAsync(async () =>
        {
            await _runtime.UnbindDeviceAsync(device.Device.DeviceId);
            if (_closed)
            {
                return;
            }
            // Devices are reloaded only for another device, since removing the current one ends
            // the session.
            await RefreshViewAsync(loadDevices: !device.IsCurrent);
            if (!_closed)
            {
                SetFeedback(device.IsCurrent ? "当前设备授权已删除，请重新登录。" : "设备授权已删除，设备列表已刷新。", "PrimaryBrush");
            }
        });
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_closed || _busy)
        {
            return;
        }
        // Same pattern as unbinding: capture the profile, confirm, then verify the account is
        // unchanged before acting.
        var profile = _runtime.Session.Snapshot.Profile;
        if (!Confirm("退出登录后将停止识别，设备绑定仍会保留。是否退出？", "退出登录") || !StillCurrentAccount(profile))
        {
            return;
        }

        await RunAsync(async () =>
        {
            await _runtime.LogoutAsync();
            if (_closed)
            {
                return;
            }
            ApplyProfileSnapshot(_runtime.Session.Snapshot);
            ClearFeedback();
        });
    }

    /// <summary>
    /// Compares user id and current device id rather than references, so a refreshed profile for
    /// the same account passes; a null original always fails and shows a warning.
    /// </summary>
    private bool StillCurrentAccount(ProductProfile? original)
    {
        var current = _runtime.Session.Snapshot.Profile;
        if (!_closed && original is not null && current?.UserId == original.UserId && current.CurrentDeviceId == original.CurrentDeviceId)
        {
            return true;
        }

        SetFeedback("账号状态已变化，请刷新后重试。", "WarningBrush");
        return false;
    }

    private bool Confirm(string message, string title)
    {
        var owner = Window.GetWindow(this);
        // Default result is No, so dismissing the dialog never confirms a destructive action.
        var result = owner is null
            ? MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    private void DevicesList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateEnabledState();

    private void AuthMode_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed)
        {
            return;
        }
        // Any sender other than the register button selects login mode.
        SelectAuthenticationMode(sender == RegisterModeButton);
        ClearFeedback();
    }

    internal void SelectAuthenticationMode(bool register)
    {
        if (_closed)
        {
            return;
        }

        LoginModeButton.IsChecked = !register;
        RegisterModeButton.IsChecked = register;
        LoginPanel.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
        RegisterPanel.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
        AuthHeading.Text = register ? "创建你的账号" : "欢迎回来";
        AuthenticationFormScrollViewer.ScrollToTop();
    }

    internal void ApplyAuthenticationVisibility(bool signedIn)
    {
        if (_closed)
        {
            return;
        }

        var profileWasVisible = ProfilePanel.Visibility == Visibility.Visible;

        AuthenticationPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        ProfilePanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        // Resets to login mode only on the transition from profile to signed-out, so refreshes
        // while already signed out leave a chosen registration form alone.
        if (!signedIn && profileWasVisible)
        {
            SelectAuthenticationMode(register: false);
        }
    }

    /// <summary>
    /// Pure mapping of the signed-in flag to the visibilities of the auth form, the mode selector
    /// and the profile; the mode selector is hidden whenever signed in.
    /// </summary>
    internal static (Visibility Authentication, Visibility AuthenticationMode, Visibility Profile) AuthenticationVisibility(bool signedIn)
        => signedIn
            ? (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible)
            : (Visibility.Visible, Visibility.Visible, Visibility.Collapsed);
    internal void ClearFeedback()
    {
        if (!_closed)
        {
            FeedbackText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Single-operation gate: a call made while another is running returns immediately without
    /// running its delegate. Buttons are disabled and a progress message shown for the duration.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (_busy || _closed)
        {
            return;
        }
        _busy = true;
        UpdateEnabledState();
        SetFeedback("正在处理…", "MutedTextBrush");
        try
        {
            await operation();
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (Exception exception)
        {
            if (!_closed)
            {
                // The snapshot is re-applied so the display matches the session even if the
                // operation failed partway.
                ApplyProfileSnapshot(_runtime.Session.Snapshot);
                // Account errors and validation errors show their own text; network failures and
                // cancellations not caused by closing show a connectivity hint; anything else
                // shows a generic retry message.
                var message = exception is ProductAccountException or InvalidOperationException
                    ? exception.Message
                    : exception is HttpRequestException or OperationCanceledException
                        ? "账号服务暂时不可用，请检查网络后重试。"
                        : "操作未完成，请稍后重试。";
                SetFeedback(message, "ErrorBrush");
            }
        }
        finally
        {
            _busy = false;
            if (!_closed)
            {
                UpdateEnabledState();
            }
        }
    }

    private void UpdateEnabledState()
    {
        // Returns early while the referenced controls are still null, which can happen if it runs
        // before InitializeComponent has assigned them.
        if (_closed || LoginButton is null || UnbindButton is null) return;
        LoginModeButton.IsEnabled = RegisterModeButton.IsEnabled = !_busy;
        RegisterButton.IsEnabled = LoginButton.IsEnabled = !_busy;
        LoginUsername.IsEnabled = LoginPassword.IsEnabled = !_busy;
        RegisterUsername.IsEnabled = RegisterPassword.IsEnabled = RegisterPasswordConfirm.IsEnabled = ProtocolAgreement.IsEnabled = !_busy;
        RefreshButton.IsEnabled = LogoutButton.IsEnabled = !_busy;
        DevicesList.IsEnabled = !_busy;
        // Unbinding additionally requires a selected device row.
        UnbindButton.IsEnabled = !_busy && DevicesList.SelectedItem is AccountDevicePresentation;
    }

    private void SetFeedback(string message, string brush)
    {
        if (_closed)
        {
            return;
        }
        FeedbackText.Text = message;
        FeedbackText.Foreground = FindBrush(brush);
    }

    /// <summary>
    /// FindResource throws if the brush key is not found in the resource lookup chain.
    /// </summary>
    private Brush FindBrush(string name) => (Brush)FindResource(name);
}
