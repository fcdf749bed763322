using System.Diagnostics;
using System.Windows;

namespace BrineVel.App;

/// <summary>
/// Joins the announcement and update windows to their services: the announcement refresh the
/// window calls, the release check the update window runs before and after its download, and the
/// hand-off of the verified installer to BrineVel.ClientUpdater.exe, after which the app exits.
/// </summary>
internal static class ClientCommunicationFlow
{
    internal const string UpdaterFileName = "BrineVel.ClientUpdater.exe";

    /// <summary>
    /// The updater accepts installers only under %LOCALAPPDATA%\BrineVel, whatever the profile.
    /// </summary>
    internal static string UpdateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineVel");

    /// <summary>
    /// The refresh AnnouncementWindow calls: true when the server list replaced the stored one,
    /// false when it could not be had, so the window shows the stored copy as offline.
    /// </summary>
    internal static async Task<bool> RefreshAnnouncementsAsync(
        ClientAnnouncementStore store,
        ClientCommunicationService service,
        CancellationToken token = default)
    {
        try
        {
            var items = await service.GetAnnouncementsAsync(token).ConfigureAwait(true);
            store.ReplaceFromServer(items, DateTimeOffset.UtcNow);
            return true;
        }
        catch (Exception error) when (error is ClientSupportException or HttpRequestException
            or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The check ClientUpdateWindow runs before and after the download: the latest release, or null
    /// when none is offered, it is not newer, or the website does not list the same version and URL.
    /// </summary>
    internal static async Task<ClientInstallerRelease?> VerifyLatestReleaseAsync(
        string currentVersion,
        ClientCommunicationService service,
        ClientSupportService website,
        CancellationToken token)
    {
        var release = await service.GetLatestReleaseAsync(token).ConfigureAwait(false);
        if (release is null)
        {
            return null;
        }

        var downloads = await website.ReadWebsiteDownloadsAsync(token).ConfigureAwait(false);
        return ClientUpdatePolicy.IsNewerMatchingRelease(currentVersion, release, downloads) ? release : null;
    }

    /// <summary>
    /// The updater's start info for this running copy, or null when it is not an installed one
    /// (no app folder under an install root with its uninstaller), which the updater would refuse.
    /// </summary>
    internal static ProcessStartInfo? CreateUpdaterStartInfo(
        string installerPath,
        ClientInstallerRelease release,
        string applicationPath,
        int processId,
        long processStartUtcTicks)
    {
        var applicationDirectory = Path.GetDirectoryName(Path.GetFullPath(applicationPath))!;
        var installedRoot = ClientInstallerDownload.ResolveInstalledRoot(applicationDirectory);
        return installedRoot is null
            ? null
            : ClientInstallerDownload.CreateUpdaterStartInfo(
                Path.Combine(applicationDirectory, UpdaterFileName), installerPath, release,
                installedRoot, applicationPath, processId, processStartUtcTicks);
    }

    /// <summary>
    /// Downloads and verifies the release in ClientUpdateWindow, then starts the updater and shuts
    /// the app down so the updater can replace it. Returns false when the window was cancelled.
    /// </summary>
    internal static bool DownloadAndStartUpdater(Window owner, string currentVersion, string latestVersion)
    {
        ClientInstallerDownload.CleanOldDownloads(UpdateDirectory);
        using var service = new ClientCommunicationService();
        using var website = ClientSupportService.CreateProduction();
        var window = new ClientUpdateWindow(latestVersion, UpdateDirectory,
            token => VerifyLatestReleaseAsync(currentVersion, service, website, token))
        {
            Owner = owner
        };
        if (window.ShowDialog() != true || window.VerifiedInstallerPath is not { } installer ||
            window.VerifiedRelease is not { } release)
        {
            return false;
        }

        using var current = Process.GetCurrentProcess();
        var startInfo = CreateUpdaterStartInfo(installer, release, Environment.ProcessPath!,
                current.Id, current.StartTime.ToUniversalTime().Ticks)
            ?? throw new ClientSupportException("client_not_installed", "当前客户端不是安装版，请从官网下载完整安装包。");
        using var updater = Process.Start(startInfo)
            ?? throw new ClientSupportException("updater_unavailable", "更新程序启动失败，请从官网下载完整安装包。");
        Application.Current.Shutdown();
        return true;
    }
}
