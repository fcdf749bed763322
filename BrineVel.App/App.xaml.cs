/*
 * Runs startup for the assistant. It resolves an optional history replay, sets up the runtime log,
 * checks for restricted tools and applies the elevation policy, then shows the main window and
 * starts a tool monitor. A bad replay setup, a rejected elevation decision or a blocking tool
 * check ends startup early. A tool hit, at startup or later from the monitor, goes through
 * RequestToolRestrictionExit, which hands the app over to a blocked window. The _isExiting and
 * _toolExitRequested flags stop that handover from running twice or during exit, and OnExit drains
 * the log.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BrineVel.GameOptimization.Windows;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private RuntimeToolMonitor? _toolMonitor;
    private bool _toolExitRequested;
    private bool _isExiting;

    /// <summary>
    /// Static, so other code can ask whether this process received the session-ending event.
    /// </summary>
    internal static bool IsSessionEnding { get; private set; }
    internal EconomyHistoryReplay? HistoryReplay { get; private set; }
    internal bool ToolRestrictionExitRequested => _toolExitRequested;

    public App()
    {
        // 强制使用兼容的软件渲染，避免 GPU 加速导致窗口背景残影
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // This runs before logging starts, so a replay setup failing with one of the listed
            // exception types only shows a message and exits with code 1.
            HistoryReplay = EconomyHistoryReplay.ResolveForStartup(e.Args,
                ClientRuntimeProfile.Resolve());
        }
        catch (Exception exception) when (exception is
            InvalidOperationException or InvalidDataException or IOException or
            UnauthorizedAccessException or JsonException)
        {
            MessageBox.Show("历史回放入口或批次校验不符合候选要求，请使用随包启动入口。",
                "离线历史测试", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(1);
            return;
        }

        // 日志只属于正常普通启动；读取失败仍保留提权路径原有的明确失败语义。
        InitializeRuntimeLog();
        var startupCheck = StartupToolGuard.CheckForStartup();
        // A failed process enumeration raises the log level to Warning but, unlike ShouldBlock,
        // does not stop startup.
        var blocked = startupCheck?.ShouldBlock == true || startupCheck?.EnumerationFailed == true;
        // A null check result is logged as a disabled check with no process scan.
        RuntimeLog.Write(RuntimeLogEvent.ApplicationToolCheck,
            blocked ? RuntimeLogLevel.Warning : RuntimeLogLevel.Info,
            startupCheck?.LogData ?? new()
            {
                ["enabled"] = false,
                ["process_scan_performed"] = false,
            });
        if (startupCheck?.ShouldBlock == true)
        {
            RequestToolRestrictionExit();
            return;
        }
        // Only the non-blocked path records its start here; RequestToolRestrictionExit records the
        // blocked one.
        StartupExitStatistics.Begin(blocked: false);
        HistoryReplay?.RecordSelection(ClientRuntimeProfile.Resolve().LocalRoot);
        base.OnStartup(e);

        // The replay argument is dropped before the policy sees the arguments, and it is added
        // back for the elevated instance when a replay is active.
        var arguments = e.Args
            .Where(argument => argument != EconomyHistoryReplay.StartupArgument)
            .ToArray();
        var decision = StartupElevationPolicy.Decide(
            OptimizationWindowsIdentity.IsAdministrator(),
            OptimizationWindowsIdentity.UserSid(),
            arguments);

        if (decision == StartupElevationDecision.Reject)
        {
            MessageBox.Show("请使用原 Windows 账户授权启动助手，账号和模型数据属于原账户。",
                "三角洲助手", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(1);
            return;
        }

        if (decision == StartupElevationDecision.Ask)
        {
            var choice = MessageBox.Show(
                "是否以管理员权限启动三角洲助手？\n\n" +
                "选择“是”后请求系统授权；选择“否”则普通启动。",
                "启动三角洲助手", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No);
            if (choice == MessageBoxResult.Yes)
            {
                // Declining the elevation prompt raises Win32 error 1223 (cancelled), which falls
                // silently through to a normal start. Any other failure, including a missing
                // process path or a null Process, shows a message and also continues normally.
                try
                {
                    var startInfo = new ProcessStartInfo(Environment.ProcessPath ??
                        throw new InvalidOperationException("无法确定助手启动路径。"))
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    // The resume argument and the current user's SID become the elevated
                    // instance's arguments, which its own call to StartupElevationPolicy.Decide
                    // receives.
                    startInfo.ArgumentList.Add(StartupElevationPolicy.ResumeArgument);
                    startInfo.ArgumentList.Add(
                        OptimizationWindowsIdentity.UserSid());
                    if (HistoryReplay is not null)
                    {
                        startInfo.ArgumentList.Add(EconomyHistoryReplay.StartupArgument);
                    }
                    var process = Process.Start(startInfo) ??
                        throw new InvalidOperationException("无法启动管理员实例。");
                    // Only the process handle is released; this instance then shuts down and
                    // leaves the elevated one running.
                    process.Dispose();
                    Shutdown();
                    return;
                }
                catch (System.ComponentModel.Win32Exception exception) when
                    (exception.NativeErrorCode == 1223)
                {
                }
                catch (Exception)
                {
                    MessageBox.Show("管理员启动未完成，助手将继续普通启动。",
                        "三角洲助手", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
        // The callback returns early once dispatcher shutdown has begun. Otherwise it queues work
        // on the dispatcher, which rechecks the exit flags there, because exit may start between
        // the two steps.
        _toolMonitor = RuntimeToolMonitor.Start(check =>
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                return;
            }
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (_isExiting || _toolExitRequested)
                {
                    return;
                }
                var data = check.LogData;
                // Marks this record as coming from the running monitor rather than the startup
                // check.
                data["runtime_check"] = true;
                RuntimeLog.Write(RuntimeLogEvent.ApplicationToolCheck,
                    RuntimeLogLevel.Warning, data);
                RequestToolRestrictionExit();
            });
        });
        // Replay mode opens the historical economy view only after the main window and the monitor
        // are up.
        if (HistoryReplay is not null && MainWindow is MainWindow replayWindow)
        {
            replayWindow.ShowHistoricalEconomy();
        }
    }

    private void RequestToolRestrictionExit()
    {
        if (_isExiting || _toolExitRequested)
        {
            return;
        }
        // Setting the flag before anything else makes a second call, such as a queued monitor
        // callback, return at once.
        _toolExitRequested = true;
        _toolMonitor?.Dispose();
        // 停止原主窗口前改变关闭模式，确保仅剩助手终端页。
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        StartupExitStatistics.Begin(blocked: true);
        if (MainWindow is { } compatibilityWindow)
        {
            // The main window is disabled rather than closed. Under explicit shutdown, only the
            // blocked window's callback ends the app, with exit code 12.
            compatibilityWindow.IsEnabled = false;
        }
        new StartupBlockedWindow(() => Shutdown(12)).Show();
    }

    private void InitializeRuntimeLog()
    {
        // These handlers are registered before RuntimeLog.Initialize, so failures during
        // initialization still reach RecordFatal.
        DispatcherUnhandledException += (_, args) =>
        {
            RecordFatal(args.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            RecordFatal(args.ExceptionObject as Exception);
        };
        // 这些事件可能发生在写入器初始化前。
        TaskScheduler.UnobservedTaskException += (_, args) =>
            RuntimeLog.Write(
                RuntimeLogEvent.ApplicationUnobserved, RuntimeLogLevel.Error,
                exception: args.Exception);
        // If resolving the local root or initializing the log fails, the log is reopened under
        // LocalApplicationData\BrineVel. The failure is recorded there and rethrown out of
        // OnStartup.
        try
        {
            RuntimeLog.Initialize(ClientRuntimeProfile.Resolve().LocalRoot);
        }
        catch (Exception exception)
        {
            // 解析本身失败时只能借助绝对兜底目录发送“不可写入主日志”的哨兵记录，并继续把失败交还启动链路。
            RuntimeLog.Initialize(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "BrineVel"));
            RecordFatal(exception);
            throw;
        }
        // Version may be null, in which case the three version fields are logged as null.
        var version = typeof(App).Assembly.GetName().Version;
        RuntimeLog.Write(RuntimeLogEvent.ApplicationStarted,
            details: new()
            {
                ["version_major"] = version?.Major,
                ["version_minor"] = version?.Minor,
                ["version_build"] = version?.Build,
                ["os_build"] = Environment.OSVersion.Version.Build,
                ["runtime_major"] = Environment.Version.Major,
                ["runtime_minor"] = Environment.Version.Minor,
                ["runtime_build"] = Environment.Version.Build,
                ["architecture"] = RuntimeInformation.ProcessArchitecture,
            });
    }

    private static void RecordFatal(Exception? exception)
    {
        RuntimeLog.Write(RuntimeLogEvent.ApplicationUnhandled,
            RuntimeLogLevel.Error, exception: exception);
        // 致命事件必须有界落盘；进程终止不能成为日志通道的借口。
        RuntimeLog.Flush();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Set first, so monitor callbacks still queued on the dispatcher return without acting.
        _isExiting = true;
        _toolMonitor?.Dispose();
        // The exit record is written before RuntimeLog.Shutdown, so it is part of the drained log.
        RuntimeLog.Write(RuntimeLogEvent.ApplicationExit,
            details: new() { ["exit_code"] = e.ApplicationExitCode });
        // 正常退出前排空程序日志，避免真实前端产物滞留在异步队列。
        RuntimeLog.Shutdown();
        base.OnExit(e);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // SessionEnding 的退出原因只能由当前进程可靠证明；不能从保存的启动标记推断下次启动是系统重启。
        IsSessionEnding = true;
        base.OnSessionEnding(e);
    }
}
