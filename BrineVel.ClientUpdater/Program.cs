/*
 * Runs a Windows-only client update as its own process. Main parses the handoff arguments, wraps
 * each step in a ClientUpdateOperations delegate and passes them to ClientUpdateWorkflow.RunAsync.
 * The workflow runs the steps in a fixed order: wait for the parent to exit, verify the installer,
 * run it, then start the new version. It records the current stage and appends milestones to the
 * update log. On failure after the parent exits, it tries to restart the old application and
 * builds a message that Main shows in a warning box before returning 1.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrineVel.ClientUpdater;

internal static class Program
{
    // This updater has no Avalonia lifetime, and the native synchronous message box avoids STA lifetime complexity.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint type);

    /// <summary>
    /// Returns the process exit code. Off Windows it returns 1 at once without a message, because
    /// MessageBox comes from user32.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 1;
        }

        try
        {
            // A parse failure lands in the outer catch as a startup error, so the workflow never
            // runs.
            var handoff = ClientInstallerHandoff.Parse(args);
            var outcome = await ClientUpdateWorkflow.RunAsync(
                handoff,
                new ClientUpdateOperations(
                    () => handoff.WaitForParentExitAsync(TimeSpan.FromSeconds(60)),
                    () => handoff.VerifyInstallerAsync(),
                    async () =>
                    {
                        // A Win32Exception thrown here with native code 1223 or 5 is turned by the
                        // workflow into a cancelled-authorisation or permission message.
                        using var installer = Process.Start(handoff.CreateStartInfo())
                                              ?? throw new InvalidOperationException("安装包启动失败。");
                        await installer.WaitForExitAsync().ConfigureAwait(false);
                        // Any nonzero exit code makes the workflow build its message through
                        // InstallerFailure.
                        return installer.ExitCode;
                    },
                    handoff.EnsureNewApplicationStarted,
                    handoff.RestartOldApplication)).ConfigureAwait(false);
            if (!outcome.Success)
            {
                // 0x30 shows the warning icon with an OK button. The caption switches when the
                // installer log reported an environment restriction.
                MessageBox(0, outcome.Message, outcome.EnvironmentRestricted ? "环境异常" : "洲洲小助手更新", 0x00000030);
            }
            return outcome.Success ? 0 : 1;
        }
        catch (Exception exception)
        {
            MessageBox(0, $"无法启动更新：{exception.Message}\n原版本和设置未改动，请从官网安装完整版本。", "洲洲小助手更新", 0x00000030);
            return 1;
        }
    }
}

internal static class ClientUpdateWorkflow
{
    internal static async Task<ClientUpdateOutcome> RunAsync(ClientInstallerHandoff handoff,
                                                             ClientUpdateOperations operations)
    {
        // parentExited gates RestartOld, so the old application is restarted only once it has
        // actually exited. stage is set before each step so that the catch names the step that
        // failed.
        var parentExited = false;
        var stage = "等待旧版退出";
        Log(handoff, $"开始更新到 {handoff.ExpectedVersion}");
        try
        {
            await operations.WaitForParent().ConfigureAwait(false);
            parentExited = true;
            stage = "校验安装包";
            await operations.VerifyInstaller().ConfigureAwait(false);
            stage = "运行安装器";
            var exitCode = await operations.Install().ConfigureAwait(false);
            Log(handoff, $"安装器退出码：{exitCode}");
            if (exitCode != 0)
            {
                throw new InvalidOperationException(InstallerFailure(handoff, exitCode));
            }
            stage = "确认并启动新版";
            // If this throws, the catch still restores the old application, even though the
            // installer succeeded.
            operations.StartNew();
            try
            {
                // The installer is deleted only after success. On any failure it stays on disk,
                // which matches the retry guidance that it will be reused.
                File.Delete(handoff.InstallerPath);
            }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
            {
                // The verified installer remains read-only in an otherwise disposable handoff directory.
            }
            Log(handoff, "更新完成");
            return new ClientUpdateOutcome(true, "更新完成");
        }
        catch (Exception exception)
        {
            Log(handoff, $"失败阶段：{stage}；{exception.GetType().Name}：{exception.Message}");
            if (parentExited)
            {
                try { operations.RestartOld(); }
                catch (Exception restartException) { Log(handoff, $"恢复旧版失败：{restartException.Message}"); }
            }
            if (exception is EnvironmentRestrictionException)
            {
                return new ClientUpdateOutcome(false, "环境异常", true);
            }
            // For example, declining the Windows elevation prompt gives Win32Exception 1223, which
            // maps to the cancelled message. A cancellation before the parent exits means the wait
            // timed out.
            var reason = exception is Win32Exception { NativeErrorCode: 1223 }
                ? "已取消 Windows 安装授权。"
                : exception is Win32Exception { NativeErrorCode: 5 }
                    ? "没有启动安装器的权限，请检查文件权限。"
                    : exception is OperationCanceledException && !parentExited
                        ? "旧版未在规定时间内退出，请完全退出助手后重试。"
                        : exception.Message;
            // Only a verification failure says the package may be downloaded again.
            var retryGuidance = stage == "校验安装包"
                ? "安装包未通过校验，重试时会重新校验，必要时重新下载。"
                : "已下载的安装包已保留，下次重试会校验并复用。";
            return new ClientUpdateOutcome(false,
                $"更新未完成（{stage}）：{reason}\n原版本和设置已保留。{retryGuidance}\n更新日志：{handoff.UpdateLogPath}\n安装日志：{handoff.InstallerLogPath}");
        }
    }

    /// <summary>
    /// Refines the exit-code message from the installer log. EnvironmentRestrictionException passes
    /// the IO catch filter below and is handled by RunAsync's catch.
    /// </summary>
    private static string InstallerFailure(ClientInstallerHandoff handoff, int exitCode)
    {
        try
        {
            var logFile = new FileInfo(handoff.InstallerLogPath);
            // The cap is 4,194,304 bytes. A missing or larger log falls through to the exit-code
            // mapping.
            if (logFile.Exists && logFile.Length <= 4 * 1024 * 1024)
            {
                var log = File.ReadAllText(logFile.FullName);
                if (log.Contains("Tool restriction detected", StringComparison.Ordinal))
                {
                    throw new EnvironmentRestrictionException();
                }
                if (log.Contains("请先退出正在运行的洲洲小助手", StringComparison.Ordinal)
                    || log.Contains("请先退出正在运行的三角洲助手", StringComparison.Ordinal))
                {
                    return $"仍有其他洲洲小助手在运行（退出码 {exitCode}），请退出其他版本后重试。";
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The more durable installer exit code below remains safe when diagnostics are inaccessible.
        }

        // An unlisted code such as 3 gets the generic message that quotes the code.
        return exitCode switch
        {
            1 => "安装器初始化失败（退出码 1），请查看安装日志。",
            2 or 5 => $"安装已取消（退出码 {exitCode}）。",
            7 => "安装前置检查未通过（退出码 7），请查看安装日志。",
            8 => "安装需要重启 Windows 后再继续（退出码 8）。",
            _ => $"安装器返回错误（退出码 {exitCode}），请查看安装日志。"
        };
    }

    private static void Log(ClientInstallerHandoff handoff, string message)
    {
        try
        {
            // Each line starts with a UTC round-trip timestamp.
            File.AppendAllText(handoff.UpdateLogPath, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Diagnostics must not obscure the restored application or installer outcome.
        }
    }

    /// <summary>
    /// Marker type that RunAsync detects to return the short outcome with EnvironmentRestricted
    /// set.
    /// </summary>
    private sealed class EnvironmentRestrictionException : Exception
    {
        internal EnvironmentRestrictionException() : base("环境异常") { }
    }
}
