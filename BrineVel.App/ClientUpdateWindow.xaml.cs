/*
 * Modal dialog that, once loaded, confirms the latest release through the injected delegate and
 * downloads its installer with live progress. It then confirms the release again and accepts the
 * file only if both confirmations describe the same installer. On success it exposes the installer
 * path and release and sets DialogResult; on failure or cancellation it shows a message and a
 * retry button. Closing the window cancels the running operation, and _closed stops late callbacks
 * from touching the UI.
 */
using System.Windows;

namespace BrineVel.App;

public partial class ClientUpdateWindow : Window
{
    private readonly Func<CancellationToken, Task<ClientInstallerRelease?>> _verifyLatest;
    private readonly string _downloadDirectory;
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Guards against overlapping runs started by Loaded and Retry; it is cleared in finally.
    /// </summary>
    private bool _busy;
    private bool _closed;

    internal string? VerifiedInstallerPath { get; private set; }
    internal ClientInstallerRelease? VerifiedRelease { get; private set; }

    internal ClientUpdateWindow(
        string version,
        string directory,
        Func<CancellationToken, Task<ClientInstallerRelease?>> verifyLatest)
    {
        InitializeComponent();
        _downloadDirectory = directory;
        _verifyLatest = verifyLatest;
        HeadingText.Text = "更新到 v" + version;
        Loaded += async (_, _) => await DownloadAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            _operation?.Cancel();
        };
    }

    private async Task DownloadAsync()
    {
        if (_busy || _closed)
        {
            return;
        }

        _busy = true;
        RetryButton.Visibility = Visibility.Collapsed;
        DownloadProgress.Value = 0;
        StatusText.Text = "正在核对官网最新发布…";
        _operation?.Dispose();
        _operation = new CancellationTokenSource();
        try
        {
            // A null release is treated as a changed release and ends the attempt with a message.
            var release = await _verifyLatest(_operation.Token) ??
                          throw new ClientSupportException("release_changed", "最新发布已变化，请关闭后重新检查更新。");
            // The heading switches to the verified version, which may differ from the one passed
            // to the constructor.
            HeadingText.Text = $"更新到 v{release.Version}";
            using var downloader = new ClientInstallerDownload();
            var file = await downloader.DownloadAsync(
                release,
                _downloadDirectory,
                new Progress<ClientDownloadProgress>(value =>
                {
                    if (_closed)
                    {
                        return;
                    }

                    DownloadProgress.Value = value.Percent;
                    // Byte counts are divided by 1048576 to show MiB, so 5242880 bytes reads as
                    // 5.0.
                    StatusText.Text =
                        $"正在下载 {value.Percent:F0}% · {value.DownloadedBytes / 1048576d:F1} / {value.TotalBytes / 1048576d:F1} MB";
                }),
                _operation.Token);
            StatusText.Text = "下载完成，正在再次确认发布和完整性…";
            // The second lookup catches a release that changed during the download; a mismatch
            // throws before any result is exposed.
            var latest = await _verifyLatest(_operation.Token);
            if (!ClientUpdatePolicy.SameInstallerIdentity(release, latest))
            {
                throw new ClientSupportException("release_changed", "发布信息已变化，请重试下载。");
            }

            // A close during the second lookup must not be reported as success.
            _operation.Token.ThrowIfCancellationRequested();
            VerifiedInstallerPath = file;
            VerifiedRelease = release;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            if (!_closed)
            {
                StatusText.Text = "下载已取消。";
                RetryButton.Visibility = Visibility.Visible;
            }
        }
        catch (Exception error)
        {
            if (!_closed)
            {
                StatusText.Text = error is ClientSupportException
                    ? error.Message
                    : "更新下载失败，请检查网络后重试。";
                RetryButton.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancels before the Closed handler runs, so in-flight requests stop as soon as closing
        // begins.
        _operation?.Cancel();
        base.OnClosing(e);
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) => await DownloadAsync();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
