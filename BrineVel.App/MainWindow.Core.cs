/*
 * Builds the main window's long-lived services in the constructor: the runtime profile first,
 * because the local root, settings, account runtime and model coordinators all depend on it. It
 * then wires account events, starts client observation, and, once the window has loaded, refreshes
 * announcements and restores the session and model. Account and presentation events may arrive off
 * the UI thread, so they are marshalled through the dispatcher and check _closing both before and
 * after the hop. The settings and announcement windows are single-instance: each is held in a
 * field that its Closed handler clears. Shutdown runs through OnClosing, which may cancel or
 * minimize instead, and then OnClosed, which tears down everything the window owns.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using BrineVel.App.SeasonChat;
using BrineVel.Auth;
using BrineVel.ClientObservability;
using BrineVel.Filters.Ui;
using BrineVel.Filters.Windows;
using BrineVel.GameOptimization.Ui;
using BrineVel.GameOptimization.Windows;
using BrineVel.Platform.Windows;
using Microsoft.Win32;

namespace BrineVel.App;

/// <summary>
/// The main window's construction, settings, model preparation, client observation and closing;
/// the panes and the observation sampling are in MainWindow.xaml.cs.
/// </summary>
public partial class MainWindow
{
    /// <summary>The one origin AuthenticatedObservationHttpTransport accepts.</summary>
    private static readonly Uri ObservationOrigin = new("https://api.telemetry-host.example/");

    private readonly ClientRuntimeProfile _runtimeProfile;
    private readonly string _localRoot;
    private readonly ClientSettings _settings;
    private readonly AppAccountRuntime _accountRuntime;
    private readonly ModelPreparationCoordinator _models;
    private readonly AccountModelStartupCoordinator _modelStartup;
    private readonly ClientObservationActivitySampler _observationActivity = new();
    /// <summary>
    /// Lock held while SynchronizeObservationIdentity runs at start-up.
    /// </summary>
    private readonly object _observationIdentityGate = new();
    /// <summary>
    /// Set once a close is accepted; dispatcher callbacks and DownloadAndActivateModelAsync check
    /// it so no UI or model work starts after teardown begins.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set only by the update path, so OnClosing neither asks nor minimizes when the app shuts
    /// itself down for the updater.
    /// </summary>
    private bool _exitConfirmed;
    private UsageStatisticsPreference? _appliedUsagePreference;
    private ObservationStatisticsPolicy? _usagePolicy;
    private ObservationReporter? _observationReporter;
    private HttpClient? _observationHttp;
    private DispatcherTimer? _observationTimer;
    private string? _observationAccountKey;
    private string? _observationDeviceKey;
    private string? _observationAuthenticationSessionKey;
    private bool _observationSuspended;
    private Popup? _copyFeedback;
    private DispatcherTimer? _copyFeedbackTimer;
    private Window? _settingsWindow;
    private readonly ClientAnnouncementStore _announcements = new();
    private bool _announcementsOnline;
    private AnnouncementWindow? _announcementWindow;
    private EconomyShell? _economyShell;
    private HttpClient? _economyHttp;
    private OptimizationShell? _optimizationShell;
    private HostedOptimizationRuntime? _optimizationRuntime;
    private bool _optimizationLoading;
    private WindowsFilterRuntime? _gameFilterRuntime;
    private FilterView? _gameFilterView;
    private MapBrowserView? _mapBrowser;
    private ISeasonChatSession? _seasonChat;
    private SeasonTasksView? _seasonTasks;
    private string? _seasonChatUserId;
    private string? _sidebarPresentationRequestedFor;

    public MainWindow()
    {
        _runtimeProfile = ClientRuntimeProfile.Resolve();
        _localRoot = _runtimeProfile.LocalRoot;
        _settings = ClientSettings.Load(_localRoot);
        _accountRuntime = new AppAccountRuntime(_runtimeProfile);
        // The model coordinator is handed CreateRecognitionSessionAsync as the factory that turns
        // an unlocked package into a recognizer.
        _models = new ModelPreparationCoordinator(_accountRuntime, _runtimeProfile, CreateRecognitionSessionAsync);
        // Startup restores the session, checks whether it is authenticated, prepares the device
        // identity on the thread pool, and then hands off to the model coordinator.
        _modelStartup = new AccountModelStartupCoordinator(
            _accountRuntime.Session.RestoreAsync,
            () => _accountRuntime.Session.Snapshot.IsAuthenticated,
            _ => Task.Run(_accountRuntime.PrepareDeviceIdentity),
            _models);
        // Named elements only exist after InitializeComponent, and InitializeRecognition ends by
        // writing to the status text, so this order is required.
        InitializeComponent();
        InitializeRecognition();
        _accountRuntime.AccountChanged += AccountChanged;
        _accountRuntime.Session.UserPresentationChanged += UserPresentationChanged;
        StartClientObservation();
        SelectFeature("Recognition");
        UpdateSidebarAccount();
        UpdateAnnouncementMark();
        // Both Loaded handlers are async lambdas with no caller to observe failures.
        // RefreshAnnouncementsAsync catches its own network and IO errors, and the restore handler
        // below logs anything it throws instead of letting it escape.
        Loaded += async (_, _) => await RefreshAnnouncementsAsync();
        Loaded += async (_, _) =>
        {
            try
            {
                await _modelStartup.RestoreAndPrepareAsync();
            }
            catch (Exception exception)
            {
                RuntimeLog.Write(RuntimeLogEvent.AccountRestore, RuntimeLogLevel.Warning, exception: exception);
            }
        };
    }

    private void AccountChanged(object? sender, ProductSessionSnapshot snapshot)
    {
        // Session events may come from a worker thread.
        if (_closing) return;
        // The window can close between queueing and running, so the flag is checked again inside
        // the callback before touching the UI.
        Dispatcher.BeginInvoke(async () =>
        {
            if (_closing) return;
            UpdateSidebarAccount();
            _economyShell?.AccountChanged();
            // Map access is re-read for the new account after the sidebar and economy shell have
            // been updated.
            await RefreshMapAccessAsync();
        });
    }

    // The profile editor's save changes the nickname or avatar the sidebar shows.
    private void UserPresentationChanged(object? sender, EventArgs e)
    {
        if (_closing) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closing) UpdateSidebarAccount();
        });
    }

    private Brush FindBrush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Restores the stored model or downloads and activates the current one; false when none is ready.
    /// </summary>
    private Task<bool> DownloadAndActivateModelAsync() =>
        _closing ? Task.FromResult(false) : _models.PrepareAsync();

    /// <summary>
    /// The settings area: the account window, with the close and usage-statistics choices the
    /// settings carry.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // A second click brings the existing settings window forward instead of opening another.
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }
        // The account window's own content is lifted out and docked above the settings controls
        // built here.
        var window = new AccountWindow(_accountRuntime, DownloadAndActivateModelAsync) { Owner = this, Title = "设置" };
        var statistics = new CheckBox
        {
            Content = "发送使用统计（识别运行状态与版本，不含截图）",
            IsChecked = _settings.UsageStatisticsPreference.Enabled,
            Margin = new Thickness(16, 8, 16, 16),
            Foreground = FindBrush("TextBrush"),
        };
        statistics.Click += (_, _) =>
        {
            // The choice is saved and applied immediately, so the checkbox needs no separate
            // confirm step.
            _settings.UsageStatisticsPreference = _settings.UsageStatisticsPreference.WithEnabled(statistics.IsChecked == true);
            SaveSettings();
            ApplyUsageStatisticsPreference();
        };
        // The remembered close choice can be changed back here.
        var closing = new ComboBox
        {
            ItemsSource = new[] { "关闭主窗口时每次询问", "关闭主窗口时最小化", "关闭主窗口时退出程序" },
            SelectedIndex = (int)_settings.CloseBehavior,
            Margin = new Thickness(16, 0, 16, 8),
        };
        // The selected index is cast straight to CloseBehavior, so the order of the three items
        // must match the enum's numeric values.
        closing.SelectionChanged += (_, _) =>
        {
            _settings.CloseBehavior = (CloseBehavior)closing.SelectedIndex;
            SaveSettings();
        };
        var update = new Button { Content = "检查更新", Margin = new Thickness(16, 0, 0, 8) };
        update.Click += async (_, _) => await CheckForUpdateAsync(window);
        var diagnostics = new Button { Content = "导出诊断信息", Margin = new Thickness(8, 0, 16, 8) };
        diagnostics.Click += (_, _) => ExportDiagnostics(window);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(update);
        actions.Children.Add(diagnostics);
        var settings = new StackPanel();
        settings.Children.Add(actions);
        settings.Children.Add(closing);
        settings.Children.Add(statistics);
        var account = (UIElement)window.Content;
        // The content must be detached before it is added to the new panel, because a WPF element
        // can have only one logical parent.
        window.Content = null;
        var panel = new DockPanel();
        DockPanel.SetDock(settings, Dock.Bottom);
        panel.Children.Add(settings);
        panel.Children.Add(account);
        window.Content = panel;
        // Clearing the field on close lets the next click create a fresh window.
        window.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow = window;
        window.Show();
    }

    /// <summary>
    /// Asks the website for a newer client; a verified download is handed to the updater that
    /// ships beside the app, and the app exits without the close choice.
    /// </summary>
    private async Task CheckForUpdateAsync(Window owner)
    {
        try
        {
            // The website client is disposed when the method exits, including after the updater
            // launches.
            using var website = ClientSupportService.CreateProduction();
            var check = await website.CheckForUpdatesAsync(_runtimeProfile.ClientVersion);
            if (!check.IsUpdateAvailable)
            {
                MessageBox.Show(owner, $"当前已是最新版本（v{check.CurrentVersion}）。", "检查更新");
                return;
            }
            // The updater accepts installers only under %LOCALAPPDATA%\BrineVel, whatever the profile.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel");
            // Earlier installer downloads in that directory are cleared before a new one starts.
            ClientInstallerDownload.CleanOldDownloads(directory);
            using var service = new ClientCommunicationService();
            // Run before and after the download: null unless the release is newer and the website lists it.
            var window = new ClientUpdateWindow(check.LatestVersion, directory, async token =>
                await service.GetLatestReleaseAsync(token) is { } release && ClientUpdatePolicy.IsNewerMatchingRelease(
                    check.CurrentVersion, release, await website.ReadWebsiteDownloadsAsync(token)) ? release : null)
            { Owner = owner };
            // Cancelling the dialog, or ending it without both a verified installer and a verified
            // release, leaves the app running and shows nothing.
            if (window.ShowDialog() != true || window.VerifiedInstallerPath is not { } installer ||
                window.VerifiedRelease is not { } verified)
            {
                return;
            }
            var applicationDirectory = Path.GetDirectoryName(Environment.ProcessPath!)!;
            // A client that is not installed has no root for the updater; the exception below is
            // caught at the end of this method and its message is shown.
            var installedRoot = ClientInstallerDownload.ResolveInstalledRoot(applicationDirectory)
                ?? throw new ClientSupportException("client_not_installed", "当前客户端不是安装版，请从官网下载完整安装包。");
            using var current = Process.GetCurrentProcess();
            // The updater receives the installer, the verified release and the install root, plus
            // this process's path, id and UTC start-time ticks.
            using var updater = Process.Start(ClientInstallerDownload.CreateUpdaterStartInfo(
                Path.Combine(applicationDirectory, "BrineVel.ClientUpdater.exe"), installer, verified, installedRoot,
                Environment.ProcessPath!, current.Id, current.StartTime.ToUniversalTime().Ticks))
                ?? throw new ClientSupportException("updater_unavailable", "更新程序启动失败，请从官网下载完整安装包。");
            // Set before Shutdown so the resulting OnClosing skips the close choice.
            _exitConfirmed = true;
            Application.Current.Shutdown();
        }
        catch (Exception exception) when (exception is ClientSupportException or HttpRequestException
            or TaskCanceledException or IOException or ArgumentException or Win32Exception)
        {
            MessageBox.Show(owner, exception.Message, "检查更新");
        }
    }

    /// <summary>Writes the sanitized diagnostics zip and opens the folder that holds it.</summary>
    private void ExportDiagnostics(Window owner)
    {
        try
        {
            // Export returns the path of the written file; the folder containing it is what gets
            // opened.
            SavedLogDirectory.Open(Path.GetDirectoryName(SanitizedDiagnosticsExporter.Export(_localRoot))!);
        }
        catch (Exception exception)
        {
            RuntimeLog.Write(RuntimeLogEvent.DiagnosticsFailed, RuntimeLogLevel.Warning, exception: exception);
            MessageBox.Show(owner, exception.Message, "导出诊断信息");
        }
    }

    /// <summary>
    /// The announcement window's refresh: true when the server list replaced the stored one, false
    /// when it could not be had, so the window shows the stored copy as offline.
    /// </summary>
    private async Task<bool> RefreshAnnouncementsAsync()
    {
        try
        {
            using var service = new ClientCommunicationService();
            // The server list replaces the stored one, stamped with the current UTC time.
            _announcements.ReplaceFromServer(await service.GetAnnouncementsAsync(), DateTimeOffset.UtcNow);
            _announcementsOnline = true;
        }
        catch (Exception exception) when (exception is ClientSupportException or HttpRequestException
            or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // On failure the stored announcements stay as they were; only the online flag changes.
            _announcementsOnline = false;
        }
        // The unread mark is refreshed on both paths, because a server replacement can change the
        // unread count.
        UpdateAnnouncementMark();
        return _announcementsOnline;
    }

    private void UpdateAnnouncementMark()
    {
        var unread = _announcements.UnreadCount;
        // With 3 unread announcements the button shows the count after the label; with 0 it shows
        // just the label.
        AnnouncementButton.Content = unread == 0 ? "公告" : $"公告 · {unread} 条未读";
    }

    /// <summary>The sidebar's announcement entry; while the window is open it is brought forward.</summary>
    private void Announcements_Click(object sender, RoutedEventArgs e)
    {
        if (_announcementWindow is not null)
        {
            _announcementWindow.Activate();
            return;
        }
        // The window receives the shared store, the refresh and mark-update callbacks, and the
        // online state from the last refresh.
        var window = new AnnouncementWindow(_announcements, RefreshAnnouncementsAsync, UpdateAnnouncementMark,
            _announcementsOnline) { Owner = this };
        window.Closed += (_, _) => _announcementWindow = null;
        _announcementWindow = window;
        window.Show();
    }

    private void SaveSettings()
    {
        try
        {
            // Only IO and access failures are logged and swallowed; the setting stays changed in
            // memory for this run.
            _settings.Save(_localRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            RuntimeLog.Write(RuntimeLogEvent.SettingsFailed, RuntimeLogLevel.Warning, exception: exception);
        }
    }

    private void StartClientObservation()
    {
        // Test profiles never report (SampleClientObservation revokes), so they get no transport.
        IObservationTransport transport;
        if (_runtimeProfile.IsTestProfile)
        {
            transport = new DisabledObservationTransport();
        }
        else
        {
            // Redirects and cookies are off, and the base address is fixed to the single
            // observation origin.
            _observationHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { BaseAddress = ObservationOrigin };
            transport = new AuthenticatedObservationHttpTransport(_observationHttp,
                new ObservationAccountAuthentication(_accountRuntime.Session), enabled: true, statisticsV2Enabled: true);
        }
        _observationReporter = new ObservationReporter(transport);
        // The initial identity comes from the current session snapshot before any account event
        // can change it.
        lock (_observationIdentityGate)
            SynchronizeObservationIdentity(_accountRuntime.Session.Snapshot);
        // Handlers are added after the identity is synchronised, so later account changes,
        // security invalidations and power-mode changes update it.
        _accountRuntime.AccountChanged += ObservationAccountChanged;
        _accountRuntime.SecurityContextInvalidated += ObservationSecurityInvalidated;
        SystemEvents.PowerModeChanged += ObservationPowerModeChanged;
        // The reporter starts before the sampling timer, which ticks every second.
        _observationReporter.Start();
        // Samples stay within the reporter's five-second gap, so the activity chain holds.
        _observationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _observationTimer.Tick += (_, _) => SampleClientObservation();
        _observationTimer.Start();
        // The stored usage-statistics preference is applied last, once reporter and timer exist.
        ApplyUsageStatisticsPreference();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing waits while an optimization or restore runs, as the disabled close button says.
        if (!_closing && _optimizationShell?.IsOperationRunning == true)
        {
            // The close is refused outright while the operation runs; no prompt is shown.
            e.Cancel = true;
            return;
        }
        // The user's close asks (or follows the remembered choice); an exit the app starts does not.
        if (!_closing && !_exitConfirmed && !App.IsSessionEnding &&
            Application.Current is not App { ToolRestrictionExitRequested: true })
        {
            // Ask opens the choice dialog; the dialog's answer then goes through the same Minimize
            // check as a remembered choice.
            var behavior = _settings.CloseBehavior;
            if (behavior == CloseBehavior.Ask)
            {
                var choice = new CloseChoiceWindow { Owner = this };
                // Dismissing the dialog without confirming keeps the window open.
                if (choice.ShowDialog() != true)
                {
                    e.Cancel = true;
                    return;
                }
                behavior = choice.SelectedBehavior;
                // Only a remembered choice is written to settings; otherwise it applies to this
                // close alone.
                if (choice.Remember)
                {
                    _settings.CloseBehavior = behavior;
                    SaveSettings();
                }
            }
            // Minimize cancels the close and only minimizes the window; Exit falls through to a
            // real close.
            if (behavior == CloseBehavior.Minimize)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                return;
            }
        }
        // Set before the base call, so event callbacks queued from here on do nothing.
        _closing = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set again here so it holds for teardown whichever path led into OnClosed.
        _closing = true;
        // Observation and recognition stop before _models is disposed at the end, since the worker
        // was started with the recognizer _models holds.
        StopClientObservation();
        StopRecognition();
        StopCopyFeedback();
        _accountRuntime.AccountChanged -= AccountChanged;
        _accountRuntime.Session.UserPresentationChanged -= UserPresentationChanged;
        _settingsWindow?.Close();
        // Map access is revoked rather than disposed; the other views and runtimes, including the
        // economy HTTP client, are disposed below.
        _mapBrowser?.RevokeAccess();
        _seasonTasks?.Dispose();
        _seasonChat?.Dispose();
        _economyShell?.Dispose();
        _economyHttp?.Dispose();
        _gameFilterView?.Dispose();
        _gameFilterRuntime?.Dispose();
        _optimizationRuntime?.Dispose();
        _models.Dispose();
        base.OnClosed(e);
    }
}
