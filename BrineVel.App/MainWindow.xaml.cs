/*
 * Feeds the client observation reporter, switches the window between its feature pages, builds
 * each page's content the first time it is needed, and keeps the sidebar account area current. The
 * account, device and authentication-session keys used for observation are shared state guarded by
 * _observationIdentityGate. Account changes, security invalidation and power events update those
 * keys or the suspended flag, then queue SampleClientObservation on the dispatcher.
 * SampleClientObservation reads capture, recognizer and page-gate statistics and pushes one
 * runtime snapshot with the current usage policy. Feature shells for economy, optimization, map
 * and season tasks are created lazily and are dropped or rebuilt when the account or access
 * changes.
 */
using BrineVel.ClientObservability;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using BrineVel.Auth;
using BrineVel.Core;
using BrineVel.Economy;
using BrineVel.Filters;
using BrineVel.Filters.Ui;
using BrineVel.Filters.Windows;
using BrineVel.GameOptimization;
using BrineVel.GameOptimization.Ui;
using BrineVel.GameOptimization.Windows;
using BrineVel.Inference;
using BrineVel.Inference.Pipeline;
using BrineVel.Platform.Windows;
using BrineVel.Recognition;
using BrineVel.PriceSync;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;

namespace BrineVel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The policy is rebuilt only when the stored preference no longer equals the applied one, or
    /// when none exists yet. A sample follows every call, so the reporter sees the policy at once.
    /// </summary>
    private void ApplyUsageStatisticsPreference()
    {
        var preference = _settings.UsageStatisticsPreference;
        if (_appliedUsagePreference != preference || _usagePolicy is null)
        {
            _appliedUsagePreference = preference;
            // A missing EffectiveFromUtc becomes the time of rebuilding. Because the policy is
            // reused while the preference is unchanged, that start time stays fixed across later
            // calls.
            _usagePolicy = new ObservationStatisticsPolicy(
                preference.PolicySource, preference.EffectiveFromUtc ?? DateTimeOffset.UtcNow, preference.ConsentGrantedAtUtc);
        }
        SampleClientObservation();
    }

    /// <summary>
    /// Callers hold _observationIdentityGate. An unauthenticated snapshot maps both keys to null.
    /// Keys are compared ordinally; a mismatch on either one revokes the reporter and mints a new
    /// 32-hex-digit session key, or null when there is no account. For example, moving user A from
    /// device D to device E gets a new session key, while a repeat of A on D keeps the old one.
    /// </summary>
    private void SynchronizeObservationIdentity(ProductSessionSnapshot snapshot)
    {
        var account = snapshot.IsAuthenticated ? snapshot.Profile?.UserId : null;
        var device = snapshot.IsAuthenticated ? snapshot.Profile?.CurrentDeviceId : null;
        if (!StringComparer.Ordinal.Equals(account, _observationAccountKey) ||
            !StringComparer.Ordinal.Equals(device, _observationDeviceKey))
        {
            // Revocation happens before the new keys are stored and inside the caller's lock, so a
            // sample's Update, which takes the same lock, cannot pair the old reporter state with
            // the new keys.
            _observationReporter?.Revoke();
            _observationAccountKey = account;
            _observationDeviceKey = device;
            _observationAuthenticationSessionKey = account is null ? null : Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// The identity update is done under the lock. Sampling is posted with BeginInvoke rather than
    /// run inline, so the handler does not wait on the UI thread.
    /// </summary>
    private void ObservationAccountChanged(object? sender, ProductSessionSnapshot snapshot)
    {
        lock (_observationIdentityGate)
        {
            SynchronizeObservationIdentity(snapshot);
        }
        if (!_closing) Dispatcher.BeginInvoke(SampleClientObservation);
    }

    /// <summary>
    /// Unlike SynchronizeObservationIdentity, this always clears the keys and revokes the reporter.
    /// In the offline case the keys are already null, so any account in the snapshot counts as a
    /// change: it revokes again and gets a fresh session key.
    /// </summary>
    private void ObservationSecurityInvalidated(object? sender, EventArgs args)
    {
        lock (_observationIdentityGate)
        {
            _observationAccountKey = null;
            _observationDeviceKey = null;
            _observationAuthenticationSessionKey = null;
            _observationReporter?.Revoke();
            var snapshot = _accountRuntime.Session.Snapshot;
            // The offline state (the session's one for clock, grace or network trouble) resyncs from
            // the current snapshot; every other state keeps the keys cleared.
            if (snapshot.State is ProductSessionState.OfflineAuthenticationRequired)
				SynchronizeObservationIdentity(snapshot);
        }
        if (!_closing) Dispatcher.BeginInvoke(SampleClientObservation);
    }

    private void ObservationPowerModeChanged(object? sender, PowerModeChangedEventArgs args)
    {
        // Suspend sets the flag and Resume clears it. Any other mode, such as a status change,
        // keeps the previous value.
        _observationSuspended = args.Mode == PowerModes.Suspend ||
            (args.Mode != PowerModes.Resume && _observationSuspended);
        // Only the two transitions reach the reporter and trigger a resample. Other power events
        // change nothing here.
        if (args.Mode is PowerModes.Resume or PowerModes.Suspend)
        {
            _observationReporter?.SetSuspended(_observationSuspended);
            Dispatcher.BeginInvoke(SampleClientObservation);
        }
    }

    /// <summary>
    /// Runs on the dispatcher. With a test profile it revokes the reporter on every sample instead
    /// of reporting. Any statistics source that is null counts as stopped, with zero counters, so a
    /// partly started pipeline still produces a snapshot.
    /// </summary>
    private void SampleClientObservation()
    {
        if (_closing || _observationReporter is null) return;
        if (_runtimeProfile.IsTestProfile)
        {
            _observationReporter.Revoke();
            return;
        }
        try
        {
            var model = _accountRuntime.GetLoadedObservationModel(_recognizer);
            var identity = _prices?.Current?.Identity;
            // A price version is reported only for schema 3 with a positive, digits-only Version.
            // NumberStyles.None rejects signs, spaces and separators, so "42" gives 42, while "0",
            // "-1" or " 7" give null.
            int? priceVersion = identity?.SchemaVersion == 3 &&
                int.TryParse(identity.Version, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
                    ? value : null;
            var capture = _capture?.Statistics;
            var recognizer = _worker?.Statistics;
            var pageGate = _pageGate?.Status;
            // Capture counts as running only when capture statistics exist and the recognizer also
            // reports running.
            var captureRunning = capture is not null && recognizer?.IsRunning == true;
            var eligible = _lifecycle == RecognitionLifecycleState.Running &&
                _recognitionAuthorizer.Evaluate().Allowed;
            // The capture target is usable only while it is open, has positive width and height,
            // and shows a DeviceRemovedReason of zero.
            var telemetryValid = capture is not null && !capture.TargetClosed &&
                capture.Width > 0 && capture.Height > 0 && capture.DeviceRemovedReason == 0;
            var pageRunning = pageGate?.IsPageActive == true;
            var suspended = _observationSuspended;
            var copiedFrames = capture?.CopiedFrames ?? 0;
            var innerRuns = pageGate?.InnerRuns ?? 0;
            var callbackExceptions = capture?.CallbackExceptions ?? 0;
            // Failures from the page gate and the recognizer are summed; for example, 2 page
            // failures plus 3 failed frames give 5.
            var failedFrames = (pageGate?.Failures ?? 0) + (recognizer?.FailedFrames ?? 0);
            var recognitionInProgress = _pageGate?.IsRecognitionInProgress ?? false;
            var activity = _observationActivity.Sample(new ClientObservationProgress(
                captureRunning, eligible, telemetryValid, pageRunning, suspended,
                copiedFrames, innerRuns, callbackExceptions, failedFrames, recognitionInProgress));
            // The keys are read under the same lock that the identity handlers use to write them,
            // so the account, device and session key in one snapshot always belong together.
            lock (_observationIdentityGate)
                _observationReporter.Update(new ObservationRuntime(_observationAccountKey,
                    new ObservationVersions(_runtimeProfile.ClientVersion, model?.Version, model?.PackageId, priceVersion),
                    activity.State, activity.TargetValid, activity.CapturedFrames, _observationSuspended)
                {
                    DeviceKey = _observationDeviceKey,
                    AuthenticationSessionKey = _observationAuthenticationSessionKey
                }, _usagePolicy);
        }
        catch
        {
            // Any failure while gathering data resets the activity sampler and sends a fallback
            // NotRunning snapshot with no model or price versions. A failure of that fallback is
            // swallowed too.
            _observationActivity.Reset();
            try
            {
                lock (_observationIdentityGate)
                    _observationReporter.Update(new ObservationRuntime(_observationAccountKey,
                        new ObservationVersions(_runtimeProfile.ClientVersion, null, null, null),
                        ObservationRecognitionState.NotRunning,
                        false, 0, _observationSuspended)
                    {
                        DeviceKey = _observationDeviceKey,
                        AuthenticationSessionKey = _observationAuthenticationSessionKey
                    }, _usagePolicy);
            }
            catch
            {
            }
            // Only the event and level are logged, not the exception.
            RuntimeLog.Write(RuntimeLogEvent.ClientObservation, RuntimeLogLevel.Warning);
        }
    }

    private void StopClientObservation()
    {
        // The timer stops first so it cannot schedule more samples. Then handlers are
        // unsubscribed, and the reporter is revoked before disposal starts. DisposeAsync is not
        // awaited, and the HTTP client is disposed after it is called.
        _observationTimer?.Stop();
        _accountRuntime.AccountChanged -= ObservationAccountChanged;
        _accountRuntime.SecurityContextInvalidated -= ObservationSecurityInvalidated;
        SystemEvents.PowerModeChanged -= ObservationPowerModeChanged;
        _observationReporter?.Revoke();
        _ = _observationReporter?.DisposeAsync();
        _observationHttp?.Dispose();
    }

    private async void CopyCommunityLink_Click(object sender, RoutedEventArgs e)
    {
        // The text to copy comes from the button's Tag. Other senders are ignored.
        if (sender is not Button { Tag: string value } button) return;
        var copied = false;
        // The clipboard can throw ExternalException while another process holds it. There are up
        // to three attempts, with a 60 ms wait after each of the first two failures, so at most
        // 120 ms of delay.
        for (var attempt = 0; attempt < 3 && !copied; attempt++)
        {
            try
            {
                Clipboard.SetText(value);
                copied = true;
            }
            catch (ExternalException)
            {
                if (attempt < 2) await Task.Delay(60);
            }
        }
        // Feedback is skipped if the window closed or was hidden during the retry waits.
        if (_closing || !IsVisible) return;
        ShowCopyFeedback(button, copied ? "已复制" : "复制失败，请稍后再试");
    }

    private void ShowCopyFeedback(FrameworkElement target, string message)
    {
        // Any previous popup is closed first, so repeated clicks show only one.
        StopCopyFeedback();
        // StaysOpen keeps the popup up after outside clicks, and IsHitTestVisible false keeps it
        // from taking mouse input. Only the timer closes it.
        _copyFeedback = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Top,
            VerticalOffset = -6,
            AllowsTransparency = true,
            StaysOpen = true,
            IsHitTestVisible = false,
            Child = new Border
            {
                Background = FindBrush("SecondaryBrush"),
                BorderBrush = FindBrush("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 7, 12, 7),
                Child = new TextBlock { Text = message, Foreground = FindBrush("TextBrush"), FontSize = 14 }
            }
        };
        _copyFeedback.IsOpen = true;
        _copyFeedbackTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // StopCopyFeedback stops and drops this timer, so it fires once.
        _copyFeedbackTimer.Tick += (_, _) => StopCopyFeedback();
        _copyFeedbackTimer.Start();
    }

    private void StopCopyFeedback()
    {
        // Every step is null-conditional, so this also works when nothing is shown.
        _copyFeedbackTimer?.Stop();
        _copyFeedbackTimer = null;
        if (_copyFeedback is not null) _copyFeedback.IsOpen = false;
        _copyFeedback = null;
    }

    private async void RetryModel_Click(object sender, RoutedEventArgs e) => await DownloadAndActivateModelAsync();

    /// <summary>
    /// There are three paths. An existing shell is told the account changed and refreshes if
    /// needed. A history-replay App builds the shell from the replay source with no HTTP client.
    /// Otherwise an HTTP client and service client are created once, because the shell field is set
    /// before the first refresh.
    /// </summary>
    private async Task EnsureEconomyAsync()
    {
        if (_closing || !ClientFeatureVisibility.IsVisible("Economy")) return;
        if (_economyShell is not null)
        {
            _economyShell.AccountChanged();
            await _economyShell.RefreshIfNeededAsync();
            return;
        }
        // The delegate reads the session each time it is called, so the shell sees later sign-ins
        // and sign-outs. It returns null while unauthenticated.
        Func<string?> account = () => _accountRuntime.Session.Snapshot.IsAuthenticated
            ? _accountRuntime.Session.Snapshot.Profile?.UserId : null;
        var cacheRoot = Path.Combine(_localRoot, "economy", "cache");
        if (Application.Current is App { HistoryReplay: { } historyReplay })
        {
            _economyShell = EconomyShell.FromSource(historyReplay, account, cacheRoot);
            EconomyFeatureContent.Content = _economyShell;
            await _economyShell.RefreshAsync();
            return;
        }
        // This can throw for an unapproved origin before any HTTP client is created.
        var origin = ResolveEconomyServiceOrigin(_runtimeProfile);
        // Redirects and cookies are off, and requests time out after 25 seconds.
        _economyHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(25) };
        var client = new EconomyClient(_economyHttp,
            new ObservationAccountAuthentication(_accountRuntime.Session),
            origin);
        IItemPriceHistorySource? history = _runtimeProfile.IsTestProfile ? null
            : new PriceHistoryClient(_economyHttp, new ObservationAccountAuthentication(_accountRuntime.Session), 500);
        // A test profile gets a plain shell without price history. Other profiles use the signed
        // price source and a history client.
        _economyShell = _runtimeProfile.IsTestProfile ? new EconomyShell(client, account, cacheRoot)
            : EconomyShell.FromSource(SignedPriceEconomySource.CreateProduction(cacheRoot, client), account,
                cacheRoot, history);
        EconomyFeatureContent.Content = _economyShell;
        await _economyShell.RefreshAsync();
    }

    internal async void ShowHistoricalEconomy()
    {
        if (!ClientFeatureVisibility.IsVisible("Economy")) return;
        // The title marks the page as an offline historical test rather than live data.
        Title = "三角洲助手 · 离线历史测试 · 非实时";
        SelectFeature("Economy");
        await EnsureEconomyAsync();
    }

    internal static Uri ResolveEconomyServiceOrigin(ClientRuntimeProfile profile)
    {
        // A test profile calls its own staging origin. Otherwise only the production account
        // origin is allowed for economy calls, and other origins throw.
        if (profile.IsTestProfile) return profile.AccountServiceOrigin;
        // Uri's != operator compares by value, so a separately built Uri equal to the production
        // origin passes.
        if (profile.AccountServiceOrigin != ProductAccountApi.ProductionOrigin)
            throw new InvalidOperationException("economy_account_origin_not_approved");
        return ProductAccountApi.ProductionOrigin;
    }

    private async void Feature_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: string key } || !ClientFeatureVisibility.IsVisible(key)) return;
        // Price and PriceTools are aliases of Economy. Recognition and SeasonTasks need no loader
        // here; SelectFeature builds the SeasonTasks view.
        if (key is "Price" or "PriceTools") key = "Economy";
        SelectFeature(key);
        if (key == "Optimization") await EnsureOptimizationAsync();
        if (key == "Economy") await EnsureEconomyAsync();
        if (key == "Map") await EnsureMapAsync();
    }

    internal void SelectFeature(string key)
    {
        if (key is "Price" or "PriceTools") key = "Economy";
        // A hidden feature falls back to Recognition. Any key outside the five pages throws.
        if (!ClientFeatureVisibility.IsVisible(key)) key = "Recognition";
        if (key is not ("Recognition" or "Optimization" or "Economy" or "Map" or "SeasonTasks"))
            throw new ArgumentOutOfRangeException(nameof(key));
        // This returns after the key checks but before any visibility change, so a running
        // optimization keeps the current page and its buttons as they are.
        if (_optimizationShell?.IsOperationRunning == true) return;
        if (_capturingShortcut is not null) CancelShortcutCapture();
        var optimization = key == "Optimization";
        RecognitionFeatureContent.Visibility = key == "Recognition" ? Visibility.Visible : Visibility.Collapsed;
        OptimizationFeatureContent.Visibility = optimization ? Visibility.Visible : Visibility.Collapsed;
        EconomyFeatureContent.Visibility = key == "Economy" ? Visibility.Visible : Visibility.Collapsed;
        MapFeatureContent.Visibility = key == "Map" ? Visibility.Visible : Visibility.Collapsed;
        SeasonTasksFeatureContent.Visibility = key == "SeasonTasks" ? Visibility.Visible : Visibility.Collapsed;
        SeasonTasksFeatureButton.IsChecked = key == "SeasonTasks";
        // Visibility is set before RefreshSeasonChatAccount runs, so that call may already create
        // the view for visible content. The second null check stops a duplicate view.
        if (key == "SeasonTasks" && _seasonTasks is null)
        {
            RefreshSeasonChatAccount();
            if (_seasonTasks is null)
                SeasonTasksFeatureContent.Content = _seasonTasks = new SeasonTasksView(_seasonChat);
        }
        // Leaving the page only leaves the chat room. The view and its session stay alive.
        if (key != "SeasonTasks") _seasonTasks?.LeaveRoom();
        RecognitionFeatureButton.IsChecked = key == "Recognition";
        OptimizationFeatureButton.IsChecked = optimization;
        EconomyFeatureButton.IsChecked = key == "Economy";
        MapFeatureButton.IsChecked = key == "Map";
        if (key == "Map") _mapBrowser?.SelectMapTab(true);
        // The sidebar column is 64 wide for Map, 171 for Economy and 244 otherwise.
        SidebarColumn.Width = new GridLength(key == "Map" ? 64 : key == "Economy" ? 171 : 244);
        FullFeatureSidebar.Visibility = key == "Map" ? Visibility.Collapsed : Visibility.Visible;
        MapWorkspaceRail.Visibility = key == "Map" ? Visibility.Visible : Visibility.Collapsed;
        // Each rail button is checked only when its Tag equals the selected key.
        if (MapWorkspaceRail.Child is StackPanel rail)
            foreach (var button in rail.Children.OfType<ToggleButton>())
                button.IsChecked = button.Tag as string == key;
    }

    internal async Task EnsureMapAsync()
    {
        // Access is checked before the existing-browser check, so lost access replaces even a
        // loaded browser with the login panel.
        if (!MapAccessAllowed())
        {
            LockMapAccess();
            return;
        }
        if (_mapBrowser is not null || _closing) return;
        // The browser keeps the MapAccessAllowed delegate so it can check access again later.
        _mapBrowser = new MapBrowserView(Path.Combine(AppContext.BaseDirectory, "map-data"), MapAccessAllowed);
        MapFeatureContent.Content = _mapBrowser;
        await _mapBrowser.InitializeAsync();
    }

    private bool MapAccessAllowed() => !_closing && MapAccessPolicy.Allows(
        _accountRuntime.Session.Snapshot.State, _accountRuntime.Session.Snapshot.Profile is not null);

    private void LockMapAccess()
    {
        // The browser is dropped as well as revoked, so the next allowed EnsureMapAsync builds a
        // fresh one.
        _mapBrowser?.RevokeAccess();
        _mapBrowser = null;
        var panel = new StackPanel { Margin = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "登录后使用地图资料与局内地图识别", FontSize = 22, Margin = new Thickness(0, 0, 0, 18), Foreground = FindBrush("TextBrush") });
        var login = new Button { Content = "前往登录", Padding = new Thickness(18, 9, 18, 9), HorizontalAlignment = HorizontalAlignment.Center };
        login.Click += SidebarLogin_Click;
        panel.Children.Add(login);
        MapFeatureContent.Content = panel;
    }

    private async Task RefreshMapAccessAsync()
    {
        // When access is allowed, a browser is built only if the map page is showing.
        if (!MapAccessAllowed()) LockMapAccess();
        else if (MapFeatureContent.Visibility == Visibility.Visible) await EnsureMapAsync();
    }

    private async Task EnsureOptimizationAsync()
    {
        // The loading flag blocks a second concurrent load, such as a retry click during the scan.
        // The finally block clears it on every path.
        if (_optimizationShell is not null || _optimizationLoading || _closing) return;
        _optimizationLoading = true;
        OptimizationLoadingText.Text = "正在准备游戏优化…";
        OptimizationRetryButton.Visibility = Visibility.Collapsed;
        try
        {
            var environment = await new WindowsEnvironmentScanner().ScanAsync();
            // The scan is awaited, so closing is checked again before anything is built.
            if (_closing) return;
            var runtime = new HostedOptimizationRuntime(Path.Combine(AppContext.BaseDirectory, "BrineVel.GameOptimizer.exe"));
            try
            {
                // Memory is divided by 2^30 and shown with no decimals; for example,
                // 17,179,869,184 bytes shows as 16 GB.
                var environmentText = $"{environment.CpuName} · {string.Join(" / ", environment.GpuNames)} · {environment.TotalMemoryBytes / 1_073_741_824d:F0} GB";
                var optimization = new OptimizationView(runtime.System, new WindowsBackgroundApplicationService(), environmentText);
                var gpu = new GpuModelView(runtime.Gpu);
                _gameFilterRuntime = new WindowsFilterRuntime();
                _gameFilterView = new FilterView(
                    _gameFilterRuntime,
                    new FilterProfileStore(Path.Combine(_localRoot, "filters", "profiles.json")));
                AttachOptimizationShell(new OptimizationShell(optimization, gpu, runtime.Power, runtime.System,
                    _gameFilterView));
                _optimizationRuntime = runtime;
                await optimization.RefreshAsync();
            }
            catch
            {
                // A failure after partial setup, including in RefreshAsync, disposes and clears
                // everything built so far. It then rethrows so the outer handler shows the message
                // and the retry button.
                _gameFilterView?.Dispose();
                _gameFilterView = null;
                _gameFilterRuntime?.Dispose();
                _gameFilterRuntime = null;
                _optimizationShell = null;
                _optimizationRuntime = null;
                OptimizationContent.Content = null;
                runtime.Dispose();
                throw;
            }
        }
        catch (Exception exception)
        {
            // Errors after closing began are dropped without touching the UI.
            if (_closing) return;
            OptimizationLoadingPanel.Visibility = Visibility.Visible;
            OptimizationLoadingText.Text = "游戏优化暂时无法加载。" + exception.Message;
            OptimizationRetryButton.Visibility = Visibility.Visible;
        }
        finally
        {
            _optimizationLoading = false;
        }
    }

    internal void AttachOptimizationShell(OptimizationShell shell)
    {
        _optimizationShell = shell;
        OptimizationContent.Content = shell;
        OptimizationLoadingPanel.Visibility = Visibility.Collapsed;
        // While an operation runs, navigation and the close button are disabled. Economy is
        // re-enabled only if it is still visible.
        shell.OperationRunningChanged += (_, _) =>
        {
            RecognitionFeatureButton.IsEnabled = !shell.IsOperationRunning;
            OptimizationFeatureButton.IsEnabled = !shell.IsOperationRunning;
            SeasonTasksFeatureButton.IsEnabled = !shell.IsOperationRunning;
            MapSeasonTasksFeatureButton.IsEnabled = !shell.IsOperationRunning;
            MapFeatureButton.IsEnabled = !shell.IsOperationRunning;
            EconomyFeatureButton.IsEnabled = ClientFeatureVisibility.IsVisible("Economy") && !shell.IsOperationRunning;
            CloseButton.IsEnabled = !shell.IsOperationRunning;
            CloseButton.ToolTip = shell.IsOperationRunning ? "请等待优化或恢复完成后再关闭" : "关闭";
        };
    }

    private async void OptimizationRetry_Click(object sender, RoutedEventArgs e) => await EnsureOptimizationAsync();

    private void UpdateSidebarAccount()
    {
        RefreshSeasonChatAccount();
        var snapshot = _accountRuntime.Session.Snapshot;
        // A profile is shown in every state except SignedOut, so offline or restoring sessions
        // still show the user. The login button stays disabled while restoring.
        var display = snapshot.Profile is not null && snapshot.State is not ProductSessionState.SignedOut;
        SidebarAccountRow.Visibility = display ? Visibility.Visible : Visibility.Collapsed;
        SidebarLoginButton.Visibility = display ? Visibility.Collapsed : Visibility.Visible;
        SidebarLoginButton.IsEnabled = !display && snapshot.State != ProductSessionState.Restoring;
        var presentation = _accountRuntime.Session.CachedUserPresentation;
        SidebarUsernameText.Text = display
            ? string.IsNullOrWhiteSpace(presentation?.Nickname) ? snapshot.Profile!.Username : presentation!.Nickname!
            : string.Empty;
        SidebarUsernameText.ToolTip = display ? SidebarUsernameText.Text : null;
        SidebarAvatar.AvatarId = presentation?.AvatarId ?? "scout";
        SidebarPersonalCenterButton.IsEnabled = display;
        if (!display)
        {
            // Clearing the marker lets the presentation load again after the next sign-in.
            _sidebarPresentationRequestedFor = null;
            return;
        }
        // Only authenticated sessions fetch, at most once per user id. A failed fetch is not
        // retried until the user changes or the display is hidden.
        if (snapshot.IsAuthenticated && _sidebarPresentationRequestedFor != snapshot.Profile!.UserId)
        {
            _sidebarPresentationRequestedFor = snapshot.Profile.UserId;
            _ = LoadSidebarPresentationAsync(snapshot.Profile.UserId);
        }
    }

    private void RefreshSeasonChatAccount()
    {
        var snapshot = _accountRuntime.Session.Snapshot;
        var account = snapshot.IsAuthenticated ? snapshot.Profile?.UserId : null;
        // If a session already exists for the same account, including null for signed out, nothing
        // is rebuilt.
        if (_seasonChat is not null && _seasonChatUserId == account) return;
        // This remembers whether a view existed before it is disposed, so a replacement view can
        // be bound to the new session.
        var visible = _seasonTasks is not null;
        _seasonTasks?.Dispose();
        _seasonTasks = null;
        _seasonChat?.Dispose();
        SeasonTasksFeatureContent.Content = null;
        _seasonChatUserId = account;
        _seasonChat = account is null
            ? new BrineVel.App.SeasonChat.UnavailableSeasonChatSession()
            : new BrineVel.App.SeasonChat.OnlineSeasonChatSession(_accountRuntime.Session, account, Dispatcher, true);
        _seasonChat.Changed += (_, _) =>
        {
            if (_closing || _seasonChat is null) return;
            // Any mention shows the badge and notice. The text names the author of the last one.
            SeasonTasksFeatureButton.ToolTip = _seasonChat.Mentions.Count > 0 ? "有未读的 @ 提醒" : "赛季任务";
            SeasonMentionBadge.Visibility = _seasonChat.Mentions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SeasonMentionNotice.Visibility = _seasonChat.Mentions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SeasonMentionNoticeText.Text = _seasonChat.Mentions.LastOrDefault() is { } m ? $"{m.AuthorName} 在任务聊天室中 @ 了你" : "";
        };
        // The badge and notice are hidden for the new session until its first Changed event.
        SeasonMentionBadge.Visibility = Visibility.Collapsed;
        SeasonMentionNotice.Visibility = Visibility.Collapsed;
        if (visible || SeasonTasksFeatureContent.Visibility == Visibility.Visible)
            SeasonTasksFeatureContent.Content = _seasonTasks = new SeasonTasksView(_seasonChat);
    }

    private void OpenSeasonMention_Click(object sender, RoutedEventArgs e)
    {
        if (_seasonChat?.Mentions.LastOrDefault() is not { } mention) return;
        SelectFeature("SeasonTasks");
        // SelectFeature may not switch pages, for example during an optimization or when the page
        // is hidden, so visibility is checked before opening the mention.
        if (SeasonTasksFeatureContent.Visibility == Visibility.Visible) _seasonTasks?.OpenMention(mention);
    }

    /// <summary>
    /// Login is reached through the settings handler.
    /// </summary>
    private void SidebarLogin_Click(object sender, RoutedEventArgs e) => Settings_Click(sender, e);

    private async Task LoadSidebarPresentationAsync(string userId)
    {
        try
        {
            await _accountRuntime.Session.GetUserPresentationAsync(userId);
            // The sidebar is redrawn only if the same user is still signed in and the window is
            // open. UpdateSidebarAccount then reads the cached presentation.
            if (!_closing && _accountRuntime.Session.Snapshot.Profile?.UserId == userId) UpdateSidebarAccount();
        }
        catch (Exception)
        {
        }
    }
}
