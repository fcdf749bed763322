/*
 * Validates a hand-off from an older client to a downloaded installer and carries it through a
 * silent in-place upgrade. Parse checks the ten command-line arguments and the paths they name,
 * and the resulting record holds every value the later steps compare against.
 * WaitForParentExitAsync confirms the waiting process is still the old client before waiting on
 * it. VerifyInstallerAsync re-checks size, executable header and hash, and CreateStartInfo builds
 * the silent installer launch. EnsureNewApplicationStarted relies on a state file that the
 * installer writes into the install root, matched on nonce and version, while
 * RestartOldApplication relaunches the old executable instead.
 */
namespace BrineVel.ClientUpdater;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

/// <summary>已验证的 Inno 客户端升级交接包。</summary>
/// <param name="InstallerPath">BrineVel 自有临时目录中的安装包路径。</param>
/// <param name="Sha256">Go updater 下载时验证过的 SHA-256。</param>
/// <param name="SizeBytes">安装包大小。</param>
/// <param name="ParentProcessId">正在等待退出的旧版本客户端进程 ID。</param>
/// <param name="ParentStartTicks">父进程启动时间，避免 PID 复用。</param>
/// <param name="OldApplicationPath">安装完成后需要重新启动的旧程序路径。</param>
/// <param name="InstalledRoot">期望的旧版安装根目录，作为静默升级一致性校验。</param>
/// <param name="ExpectedVersion">安装器私有状态必须报告的 Android 兼容版本。</param>
/// <param name="Nonce">随背景升级一次性绑定的安装会话标识。</param>
internal sealed record ClientInstallerHandoff(
    string InstallerPath,
    string Sha256,
    long SizeBytes,
    int ParentProcessId,
    long ParentStartTicks,
    string OldApplicationPath,
    string InstalledRoot,
    string ExpectedVersion,
    string Nonce)
{
    /// <summary>从参数解析交接包，并可显式注入本机安装根目录用于校验。</summary>
    internal static ClientInstallerHandoff Parse(string[] args, string? localAppData = null)
    {
        // 所带参数都应是有限、已知形态；任何被篡改的旧版进程/hash都直接拒绝。
        if (args.Length != 10
            || args[0] != "--install-client-update"
            || !long.TryParse(args[3], out var size)
            || size is < 2 or > 8L * 1024 * 1024 * 1024
            || !int.TryParse(args[4], out var processId)
            || processId <= 0
            || !long.TryParse(args[5], out var startTicks)
            || startTicks <= 0
            || args[8].Length is > 80 or 0
            || !args[8].All(static character => char.IsAsciiLetterOrDigit(character) || character is '+' or '-' or '.')
            || args[9].Length != 32
            || !args[9].All(char.IsAsciiHexDigit)
            || args[2].Length != 64
            || !args[2].All(char.IsAsciiHexDigit))
        {
            // The expected order is: flag, installer path, 64-hex SHA-256, size (2 bytes up to 8
            // GiB, 8,589,934,592), parent PID, parent start ticks, old app path, install root,
            // version of at most 80 letters, digits, '+', '-' or '.', and a 32-hex nonce; failing
            // any one check rejects the whole set.
            throw new ArgumentException("更新参数无效。");
        }

        // GetFullPath resolves relative and '..' segments first, so the prefix checks below
        // compare real locations rather than the raw text.
        var installer = Path.GetFullPath(args[1]);
        var oldApp = Path.GetFullPath(args[6]);
        var installedRoot = Path.GetFullPath(args[7]);
        // A null localAppData falls back to the current user's local application data folder; the
        // installer must sit under its BrineVel subfolder.
        var localRoot = Path.Combine(localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel");
        // The trailing separator makes the prefix check match only paths inside the BrineVel
        // folder, so a sibling such as "BrineVelOther" is rejected; comparisons ignore case as
        // Windows paths do.
        if (!installer.StartsWith(localRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(installer).StartsWith("BrineVel-update-", StringComparison.Ordinal)
            || !installer.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || (!string.Equals(Path.GetFileName(oldApp), "calberen.exe", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.GetFileName(oldApp), "BrineVel.App.exe", StringComparison.OrdinalIgnoreCase))
            || !oldApp.StartsWith(installedRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(oldApp)
            || !File.Exists(Path.Combine(installedRoot, "unins000.exe"))
            || installedRoot.Contains('"', StringComparison.Ordinal))
        {
            // The old executable must also exist under the install root with one of the two
            // accepted names, and the root must hold unins000.exe; a root containing a quote is
            // refused because it is later placed inside quotes on the installer command line.
            throw new ArgumentException("无法确认旧版安装路径或更新包来源。");
        }

        // The hash is kept as the hex text supplied; Convert.FromHexString later accepts either
        // letter case.
        return new(installer, args[2], size, processId, startTicks, oldApp, installedRoot, args[8], args[9]);
    }

    /// <summary>等待 UI 进程退出，并防止 PID 被替换成其他程序。</summary>
    internal async Task WaitForParentExitAsync(TimeSpan timeout, CancellationToken token = default)
    {
        Process parent;
        // If no process has this PID, GetProcessById throws ArgumentException and the parent is
        // treated as already gone.
        try { parent = Process.GetProcessById(ParentProcessId); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            // PID 可能被回收；未取得匹配的旧路径、启动时间时绝不替换安装目录。
            try
            {
                // ParentStartTicks must be UTC ticks, and a null MainModule counts as a mismatch.
                if (parent.StartTime.ToUniversalTime().Ticks != ParentStartTicks
                    || !string.Equals(parent.MainModule?.FileName, OldApplicationPath, StringComparison.OrdinalIgnoreCase))
                {
                    // If the process has exited meanwhile, the filter below swallows this
                    // exception too; while it still runs, the identity error reaches the caller.
                    throw new InvalidOperationException("运行中的客户端身份已变化，请重新尝试更新。");
                }
            }
            catch (InvalidOperationException) when (parent.HasExited)
            {
                // 进程在校验期间已退出，读取 StartTime/MainModule 失败时视为已退出。
                return;
            }
            // The linked source ends the wait at the timeout or at the caller's cancellation,
            // whichever comes first, and WaitForExitAsync then throws OperationCanceledException
            // in both cases.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(timeout);
            await parent.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
    }

    /// <summary>校验交接包大小、文件头与 SHA-256，避免文件被替换。</summary>
    internal async Task VerifyInstallerAsync(CancellationToken token = default)
    {
        // FileShare.Read keeps other handles from opening the file for writing while these checks
        // run.
        await using var file = new FileStream(InstallerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true);
        if (file.Length != SizeBytes)
        {
            throw new InvalidDataException("安装包大小校验失败。");
        }

        var header = new byte[2];
        // Parse requires a size of at least 2 and the length was just matched, so reading two
        // bytes cannot run past the end.
        await file.ReadExactlyAsync(header, token).ConfigureAwait(false);
        if (header[0] != 'M' || header[1] != 'Z')
        {
            throw new InvalidDataException("安装包格式校验失败。");
        }
        // Rewinding is required; without it the hash would skip the two header bytes and never
        // match.
        file.Position = 0;
        var hash = await SHA256.HashDataAsync(file, token).ConfigureAwait(false);
        // The 64 hex characters decode to 32 bytes, the size of a SHA-256 digest, and
        // FixedTimeEquals returns false on any difference, including length.
        if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(Sha256)))
        {
            throw new InvalidDataException("安装包完整性校验失败。");
        }
    }

    /// <summary>覆盖旧版程序目录的 Inno 日志路径，位于安装包旁。</summary>
    internal string InstallerLogPath => InstallerPath + ".install.log";
    /// <summary>安装器私有的升级上下文日志，用于失败后回滚旧客户端。</summary>
    internal string UpdateLogPath => InstallerPath + ".update.log";

    /// <summary>构造用完整 Windows 命令行引号覆盖旧安装；参数已在解析时限定为本机已知路径。</summary>
    internal ProcessStartInfo CreateStartInfo() => new(InstallerPath)
    {
        UseShellExecute = true,
        WorkingDirectory = Path.GetDirectoryName(InstallerPath)!,
        Arguments = $"/SILENT /SUPPRESSMSGBOXES /NORESTART /CLIENTUPDATE=1 /CLIENTUPDATENONCE={Nonce} /DIR=\"{InstalledRoot}\" /LOG=\"{InstallerLogPath}\""
    };

    /// <summary>读取 Inno 运行时写入、且必须匹配本次升级 nonce/version 的私有状态。</summary>
    internal string ReadInstalledApplicationPath()
    {
        // The state file lives in the install root, so this only succeeds after the installer has
        // written it; a missing file or one over 4096 bytes means the installer lacks
        // client-update support.
        var state = Path.Combine(InstalledRoot, "client-install-latest.ini");
        if (!File.Exists(state) || new FileInfo(state).Length > 4096)
        {
            throw new InvalidDataException("安装包不支持客户端更新，请使用官网完整安装包。");
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var inSection = false;
        foreach (var raw in File.ReadAllLines(state))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Only keys inside [ClientUpdate] are collected; any later section header switches
                // collection off again.
                inSection = line == "[ClientUpdate]";
            }
            else if (inSection)
            {
                var idx = line.IndexOf('=');
                // Lines split at the first '=' without trimming around it, so "nonce = x" yields
                // the key "nonce " and is not found; lines without a key are skipped, and a
                // repeated key keeps its last value.
                if (idx > 0) values[line[..idx]] = line[(idx + 1)..];
            }
        }
        // For example, with ExpectedVersion 1.4.2+rt, a release_id of 1.4.2+rt-7 passes, while
        // 1.4.3-7 or any value containing a slash fails.
        if (!values.TryGetValue("contract", out var contract) || contract != "1"
            || !values.TryGetValue("nonce", out var nonce) || nonce != Nonce
            || !values.TryGetValue("version", out var version) || version != ExpectedVersion
            || !values.TryGetValue("release_id", out var releaseId)
            || releaseId.Length > 120
            || !releaseId.StartsWith(ExpectedVersion + "-", StringComparison.Ordinal)
            || !releaseId.All(static character => char.IsAsciiLetterOrDigit(character) || character is '+' or '-' or '.'))
        {
            throw new InvalidDataException("安装后的版本身份校验失败，原版本已保留。");
        }
        // The character rules keep the id a single folder name under releases, and calberen.exe is
        // preferred over BrineVel.App.exe.
        var releaseRoot = Path.Combine(InstalledRoot, "releases", releaseId, "app");
        var target = Path.Combine(releaseRoot, "calberen.exe");
        if (!File.Exists(target))
        {
            target = Path.Combine(releaseRoot, "BrineVel.App.exe");
        }
        if (!File.Exists(target))
        {
            throw new FileNotFoundException("新版程序未安装完整。");
        }
        return target;
    }

    /// <summary>安装完成后校验新版可执行文件版本与 Android-兼容发布版本一致。</summary>
    internal void ValidateInstalledFileVersion(string applicationPath)
    {
        // Runtime 构建元数据不是 .NET Version 的一部分；比较可移植的文件版本。
        var semanticVersion = ExpectedVersion.Split('+')[0];
        // Only build metadata after '+' is dropped, so 1.4.2+rt becomes 1.4.2 with Build 2. By
        // contrast, 1.4 leaves Build at -1 and 1.4.2-beta does not parse, so both are rejected.
        if (!Version.TryParse(semanticVersion, out var expected) || expected.Build < 0)
        {
            throw new InvalidDataException("目标版本无效。");
        }
        var installed = FileVersionInfo.GetVersionInfo(applicationPath);
        if (installed.FileMajorPart != expected.Major || installed.FileMinorPart != expected.Minor
            || installed.FileBuildPart != expected.Build || installed.FilePrivatePart != 0)
        {
            throw new InvalidDataException("安装后的程序版本与目标发布不一致。");
        }
    }

    /// <summary>确认新版程序已在运行；否则启动它。</summary>
    internal void EnsureNewApplicationStarted()
    {
        // Reading the state and checking the file version come first, so a stale or mismatched
        // install throws before any process is searched or started.
        var path = ReadInstalledApplicationPath();
        ValidateInstalledFileVersion(path);
        // Only processes named BrineVel.App are checked, so a running copy under the other
        // executable name is not detected and a second instance may be started.
        var processes = Process.GetProcessesByName("BrineVel.App");
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    // HasExited or MainModule can throw for a process that is ending or is not
                    // accessible; the filter below skips such processes.
                    if (!process.HasExited && string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                    {
                        return; // 新程序已在运行。
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // 竞态/权限问题时忽略该进程，继续检查其余进程。
                }
            }
        }
        finally
        {
            // Every Process returned is disposed, including when the loop returns early.
            foreach (var process in processes) process.Dispose();
        }
        // With UseShellExecute, Process.Start can return null when no new process is started, and
        // that case is reported as a launch failure.
        if (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) }) == null)
        {
            throw new InvalidOperationException("新版程序启动失败。");
        }
    }

    /// <summary>失败回退：保留原版本运行状态。</summary>
    internal void RestartOldApplication()
    {
        // This is the same search as in EnsureNewApplicationStarted, but matched against the old
        // executable path, so an old client that is already running is left alone.
        var processes = Process.GetProcessesByName("BrineVel.App");
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited && string.Equals(process.MainModule?.FileName, OldApplicationPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        finally { foreach (var process in processes) process.Dispose(); }
        Process.Start(new ProcessStartInfo(OldApplicationPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(OldApplicationPath)! });
    }
}
