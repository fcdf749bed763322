/*
 * Fetches an installer release into a local directory. A previously verified file named by its
 * SHA-256 is reused when it passes the same checks. Otherwise the response is streamed into a
 * uniquely named .partial file, which is renamed to that cached name only after size, MZ header
 * and hash all match. A failed download deletes its partial file, and files are only ever deleted
 * when their name starts with the shared update prefix, which also drives the seven-day cleanup.
 * Separate static helpers locate the installed root from the running app directory and build the
 * argument list for the updater helper process.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BrineVel.App;

/// <summary>
/// Downloads the explicit app release up to 8 GiB and verifies its exact size, SHA-256,
/// complete 200 response, and MZ executable header before returning a local path.
/// </summary>
internal sealed class ClientInstallerDownload : IDisposable
{
    /// <summary>
    /// Sends the download request; the constructor guarantees it carries no default request
    /// headers.
    /// </summary>
    private readonly HttpClient _client;
    /// <summary>
    /// True only when this instance created the client, so Dispose leaves a caller-supplied client
    /// open.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>
    /// Creates its own client with a 30-minute timeout and disposes it together with this instance.
    /// </summary>
    internal ClientInstallerDownload()
        : this(ClientCommunicationService.CreateAnonymousClient(TimeSpan.FromMinutes(30)), ownsClient: true)
    {
    }

    internal ClientInstallerDownload(HttpClient client, bool ownsClient = false)
    {
        // Rejects any client with default request headers, so no account credentials or other
        // headers ride along on the update download; this check runs before any field is set.
        if (client.DefaultRequestHeaders.Any())
        {
            throw new ArgumentException("更新下载不能携带账号凭据。", nameof(client));
        }

        _client = client;
        _ownsClient = ownsClient;
    }

    internal async Task<string> DownloadAsync(
        ClientInstallerRelease release,
        string directory,
        IProgress<ClientDownloadProgress>? progress = null,
        CancellationToken token = default)
    {
        // Caps the whole operation, cache check included, at 30 minutes even if the caller's token
        // never fires; cancelling the caller's token still stops it at once.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(30));
        token = deadline.Token;
        ClientUpdatePolicy.ValidateRelease(release);
        Directory.CreateDirectory(directory);
        token.ThrowIfCancellationRequested();
        // The cache name depends only on the lowercased hash, so the same SHA-256 maps to the same
        // file whatever the casing of the supplied hex.
        var cached = Path.Combine(directory, "BrineVel-update-" + release.Sha256.ToLowerInvariant() + ".exe");
        if (await IsVerifiedCacheAsync(cached, release, token).ConfigureAwait(false))
        {
            // Reports full progress so a caller waiting for completion sees it finished even
            // though nothing was transferred.
            progress?.Report(new ClientDownloadProgress(release.ArchiveSizeBytes, release.ArchiveSizeBytes));
            return cached;
        }
        // Clears a cache entry that failed verification; a missing file or an IO or access error
        // is ignored.
        DeleteOwnedDownload(cached);
        // A fresh GUID per attempt keeps concurrent downloads apart, and FileMode.CreateNew below
        // fails rather than overwrite an existing name.
        var path = Path.Combine(directory, $"BrineVel-update-{Guid.NewGuid():N}.partial");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadUrl);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead lets status and length be checked before the body is streamed,
            // so the body is never buffered whole in memory.
            using var response = await _client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false);
            // Accepts only a full 200 response with no Content-Range and a declared length equal
            // to the expected size; a missing Content-Length is rejected too.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentRange != null ||
                response.Content.Headers.ContentLength is not { } contentLength || contentLength != release.ArchiveSizeBytes)
            {
                throw new ClientSupportException("installer_unavailable", "安装包暂时不可用，请稍后重试。");
            }
            await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using (var output = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81_920];
                long total = 0;
                var header = new byte[2];
                while (await input.ReadAsync(buffer, token).ConfigureAwait(false) is > 0 and var read)
                {
                    // Checked before writing, so an overlong body stops at the first chunk that
                    // would pass either the expected size or 8 GiB (8,589,934,592 bytes), even if
                    // the declared length was wrong.
                    if (total + read > release.ArchiveSizeBytes || total + read > 8L * 1_073_741_824L)
                    {
                        throw new ClientSupportException("installer_size_mismatch", "安装包大小校验失败，请重试。");
                    }
                    // Captures the first two bytes across chunk boundaries: with total=0 and
                    // read=1 only header[0] is filled, and the next read at total=1 copies just
                    // buffer[0] into header[1].
                    for (var i = 0; i < read && total + i < 2; i++)
                    {
                        header[total + i] = buffer[i];
                    }
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    total += read;
                    progress?.Report(new ClientDownloadProgress(total, release.ArchiveSizeBytes));
                }
                token.ThrowIfCancellationRequested();
                // A short body, a non-MZ start or a digest mismatch all fail here; a body shorter
                // than two bytes leaves zeros in header and so fails the MZ test, and
                // FixedTimeEquals compares the digests in constant time.
                if (total != release.ArchiveSizeBytes ||
                    header[0] != (byte)'M' || header[1] != (byte)'Z' ||
                    !CryptographicOperations.FixedTimeEquals(
                        hash.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                {
                    throw new ClientSupportException("installer_integrity_failed", "安装包完整性校验失败，请重试。");
                }
                // Flushes before the stream is closed so the rename below moves complete content.
                await output.FlushAsync(token).ConfigureAwait(false);
            }
            // Runs only after the using block has closed the output stream; overwrite replaces any
            // cached file with that name.
            File.Move(path, cached, overwrite: true);
            return cached;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows the
            // original exception.
            DeleteOwnedDownload(path);
            throw;
        }
    }

    /// <summary>
    /// Applies the same size, MZ and SHA-256 checks as a fresh download to an existing file; IO or
    /// access errors count as unverified rather than failing the download.
    /// </summary>
    private static async Task<bool> IsVerifiedCacheAsync(
        string path, ClientInstallerRelease release, CancellationToken token)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            await using var file = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous);
            // The cheap length check runs first so a file that cannot match is never hashed.
            if (file.Length != release.ArchiveSizeBytes)
            {
                return false;
            }
            var header = new byte[2];
            await file.ReadExactlyAsync(header, token).ConfigureAwait(false);
            if (header[0] != (byte)'M' || header[1] != (byte)'Z')
            {
                return false;
            }
            // Rewinds after the header read so the hash covers the whole file.
            file.Position = 0;
            var actual = await SHA256.HashDataAsync(file, token).ConfigureAwait(false);
            return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(release.Sha256));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes only files whose name starts with the update prefix, so no other path can be removed
    /// through this helper; deletion failures are swallowed.
    /// </summary>
    internal static void DeleteOwnedDownload(string path)
    {
        if (!Path.GetFileName(path).StartsWith("BrineVel-update-", StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes prefixed .exe and .partial files last written more than seven days ago; an IO or
    /// access error while enumerating ends the scan silently.
    /// </summary>
    internal static void CleanOldDownloads(string directory)
    {
        try
        {
            if (!Directory.Exists(directory))
            {
                return;
            }
            foreach (var path in Directory.EnumerateFiles(directory, "BrineVel-update-*"))
            {
                if ((path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                     path.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) &&
                    File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-7))
                {
                    DeleteOwnedDownload(path);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns a root only when the app runs from a folder named app that holds BrineVel.App.exe,
    /// and the chosen root must contain unins000.exe, otherwise null. For C:\X\releases\v2\app it
    /// climbs three levels to C:\X; for C:\X\app it climbs one.
    /// </summary>
    internal static string? ResolveInstalledRoot(string applicationDirectory)
    {
        var app = new DirectoryInfo(Path.GetFullPath(applicationDirectory));
        if (!string.Equals(app.Name, "app", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(Path.Combine(app.FullName, "BrineVel.App.exe")))
        {
            return null;
        }
        var root = string.Equals(app.Parent?.Parent?.Name, "releases", StringComparison.OrdinalIgnoreCase)
            ? app.Parent.Parent.Parent
            : app.Parent;
        return root is not null && File.Exists(Path.Combine(root.FullName, "unins000.exe"))
            ? root.FullName : null;
    }

    /// <summary>
    /// ArgumentList passes each value, including paths with spaces, as a separate argument without
    /// manual quoting; the values are positional, and the trailing GUID differs on every call.
    /// </summary>
    internal static ProcessStartInfo CreateUpdaterStartInfo(
        string helperPath, string installerPath, ClientInstallerRelease release,
        string installedRoot, string oldApplicationPath, int parentId, long parentStartTicks)
    {
        var startInfo = new ProcessStartInfo(helperPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(helperPath)
        };
        foreach (var value in new[]
        {
            "--install-client-update", installerPath, release.Sha256,
            release.ArchiveSizeBytes.ToString(CultureInfo.InvariantCulture),
            parentId.ToString(CultureInfo.InvariantCulture),
            parentStartTicks.ToString(CultureInfo.InvariantCulture),
            oldApplicationPath, installedRoot, release.Version,
            Guid.NewGuid().ToString("N")
        })
        {
            startInfo.ArgumentList.Add(value);
        }
        return startInfo;
    }

    /// <summary>
    /// Disposes the client only when this instance created it.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }
}
