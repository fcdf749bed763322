/*
 * Fetches the public website's HTML page with an anonymous HTTP client and works out the latest
 * Windows client version and its download links from the page's anchors. CheckForUpdatesAsync
 * reads at most 1 MiB, parses it with ReadWebsiteDownloads and caches the parsed result in
 * _lastWebsiteDownloads, which ReadWebsiteDownloadsAsync then returns. Parsing keeps only HTTPS
 * links on approved hosts that point to an installer file carrying a version. It succeeds only
 * when every kept link agrees on one version, and throws otherwise. The HttpClient is disposed
 * here only when this instance created it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using BrineVel.Auth;

namespace BrineVel.App;

internal sealed partial class ClientSupportService : IDisposable
{
    internal static readonly Uri WebsiteUri = new("https://www.client-portal.example/");
    /// <summary>
    /// Upper bound in bytes (1 MiB) on the page body, checked both against the declared
    /// Content-Length and while streaming.
    /// </summary>
    private const int MaximumWebsiteBytes = 1048576;
    private readonly HttpClient _client;
    /// <summary>
    /// True only when this instance created the client, so Dispose leaves an injected client to its
    /// owner.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Set by each successful CheckForUpdatesAsync; a check that throws leaves the previous value
    /// in place.
    /// </summary>
    private WebsiteClientDownloads? _lastWebsiteDownloads;

    internal ClientSupportService()
        : this(CreateWebsiteClient(), true)
    {
    }

    /// <summary>
    /// Rejects a client that carries a default Authorization header, so an authenticated client
    /// cannot be used for this anonymous request.
    /// </summary>
    internal ClientSupportService(HttpClient client, bool ownsClient = false)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        if (client.DefaultRequestHeaders.Authorization is not null)
        {
            throw new ArgumentException("官网查询不能携带账号凭据。", nameof(client));
        }

        _ownsClient = ownsClient;
    }

    internal static ClientSupportService CreateProduction() => new();

    /// <summary>
    /// Redirects are not followed, so a redirected response shows up as a non-200 status and fails
    /// the check. Cookies are off, and a 15-second timeout bounds each request.
    /// </summary>
    private static HttpClient CreateWebsiteClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        return new(
            handler,
            disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    internal async Task<ClientUpdateCheck> CheckForUpdatesAsync(
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        // The version is only validated here and is passed through to the result unchanged.
        if (!SemanticVersion.IsValid(currentVersion))
        {
            throw new ArgumentException("当前版本无效。", nameof(currentVersion));
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, WebsiteUri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/html"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // ResponseHeadersRead returns as soon as the headers arrive, so status and media type are
        // checked before any body is read.
        using var response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK ||
            !string.Equals(
                response.Content.Headers.ContentType?.MediaType,
                "text/html",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ClientSupportException(
                "website_unavailable",
                "暂时无法读取官网版本，请稍后重试或打开官网查看。");
        }

        // Rejects early when the server declares a length over the limit; a response with no
        // Content-Length passes here and is bounded by the loop below.
        if (response.Content.Headers.ContentLength is > MaximumWebsiteBytes)
        {
            throw new ClientSupportException(
                "website_response_too_large",
                "官网版本信息格式已变化，请打开官网查看。");
        }

        await using var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never exceeds the limit: with 1048000 bytes
            // buffered, an 8192-byte chunk gives 1056192 and throws.
            if (buffer.Length + read > MaximumWebsiteBytes)
            {
                throw new ClientSupportException(
                    "website_response_too_large",
                    "官网版本信息格式已变化，请打开官网查看。");
            }

            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // GetBuffer exposes the backing array without copying, and its capacity may exceed the
        // data, so only buffer.Length bytes are decoded.
        var html = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
        _lastWebsiteDownloads = ReadWebsiteDownloads(html);
        return new ClientUpdateCheck(
            currentVersion,
            _lastWebsiteDownloads.Version,
            WebsiteUri);
    }

    internal static string ReadWebsiteVersion(string html) => ReadWebsiteDownloads(html).Version;

    internal async Task<WebsiteClientDownloads> ReadWebsiteDownloadsAsync(
        CancellationToken cancellationToken = default)
    {
        // Runs a full check to refresh the cache; the version argument only has to pass validation
        // and does not affect the parsed downloads.
        await CheckForUpdatesAsync("0.0.0", cancellationToken).ConfigureAwait(false);
        // The null branch covers a cache that was never filled; a successful check above always
        // sets it.
        return _lastWebsiteDownloads ??
               throw new ClientSupportException("website_unavailable", "无法确认官网发布。");
    }

    internal static WebsiteClientDownloads ReadWebsiteDownloads(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        var versions = new HashSet<string>(StringComparer.Ordinal);
        var uris = new HashSet<Uri>();
        // Each anchor passes four filters, and failing any of them silently skips it: link text,
        // URL shape and host, installer extension, and a valid version.
        foreach (Match anchor in DownloadAnchorPattern().Matches(html))
        {
            // Inner tags are stripped and entities decoded, so text such as "<span>Windows</span>
            // download" still matches.
            var text = WebUtility.HtmlDecode(TagPattern().Replace(anchor.Groups["text"].Value, string.Empty));
            if (!text.Contains("Windows", StringComparison.OrdinalIgnoreCase) ||
                !(text.Contains("下载", StringComparison.Ordinal) ||
                  text.Contains("download", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var href = WebUtility.HtmlDecode(anchor.Groups["href"].Value);
            // The href is resolved against WebsiteUri, so a relative link like "/files/x.exe"
            // lands on the site's own host. Ports other than 443 and embedded credentials are
            // refused.
            if (!Uri.TryCreate(WebsiteUri, href, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                uri.Port != 443 ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !ApprovedDownloadHost(uri.Host))
            {
                continue;
            }

            // Percent-escapes are decoded so that an escaped extension or version still matches
            // the patterns below.
            var path = Uri.UnescapeDataString(uri.AbsolutePath);
            if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var folder = DownloadVersionFolderPattern().Match(path);
            var file = DownloadVersionFilePattern().Match(Path.GetFileName(path));
            // The folder version wins when present, and the file name is the fallback; either
            // candidate then goes through the SemanticVersion check.
            var version = folder.Success
                ? folder.Groups["version"].Value
                : file.Groups["version"].Value;
            if (!SemanticVersion.IsValid(version))
            {
                continue;
            }

            // Example: "/v1.4.0/BrineVel-v1.4.0-setup.exe" passes, while
            // "/v1.4.0/BrineVel-v1.3.9.exe" throws instead of being skipped, because the link
            // names two different versions.
            if (folder.Success &&
                file.Success &&
                !string.Equals(version, file.Groups["version"].Value, StringComparison.Ordinal))
            {
                throw new ClientSupportException("website_version_ambiguous", "官网版本信息不一致，请打开官网查看。");
            }

            versions.Add(version);
            uris.Add(uri);
        }

        // Finding no qualifying links fails, and so do links naming two different versions;
        // duplicate links collapse in the sets.
        if (versions.Count != 1)
        {
            throw new ClientSupportException("website_version_unavailable", "无法确认官网最新版本，请打开官网查看。");
        }

        return new WebsiteClientDownloads(versions.Single(), uris.ToArray());
    }

    /// <summary>
    /// Exact, case-insensitive host comparison, so any subdomain not listed here is rejected, even
    /// one under an approved host.
    /// </summary>
    internal static bool ApprovedDownloadHost(string host) =>
        string.Equals(host, WebsiteUri.Host, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "client-portal.example", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(host, "download.client-portal.example", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(
            host,
            "client-download.storage.example",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Captures a quoted href and the anchor's inner text, matched lazily up to the first closing
    /// tag. Singleline lets the text span lines, and the 500 ms timeout makes a pathological page
    /// throw instead of hanging.
    /// </summary>
    [GeneratedRegex(
        "<a\\b[^>]*\\bhref\\s*=\\s*[\"'](?<href>[^\"']+)[\"'][^>]*>(?<text>.*?)</a\\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 500)]
    private static partial Regex DownloadAnchorPattern();

    [GeneratedRegex("<[^>]+>", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex TagPattern();

    /// <summary>
    /// Matches a "/v1.2.3/" path segment, allowing semantic-version prerelease and build suffixes
    /// such as "/v1.2.3-beta.1/".
    /// </summary>
    [GeneratedRegex(
        "/v(?<version>[0-9]+\\.[0-9]+\\.[0-9]+(?:-[0-9A-Za-z.-]+)?(?:\\+[0-9A-Za-z.-]+)?)/",
        RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 500)]
    private static partial Regex DownloadVersionFolderPattern();

    /// <summary>
    /// The version must be followed by "-" or ".", so "BrineVel-v1.2.3.exe" matches but
    /// "BrineVel-v1.2.34x" never yields "1.2.3".
    /// </summary>
    [GeneratedRegex(
        "^BrineVel-v(?<version>[0-9]+\\.[0-9]+\\.[0-9]+)(?:-|\\.)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 500)]
    private static partial Regex DownloadVersionFilePattern();

    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }
}

/// <summary>
/// Result of one parse: the single agreed version and every distinct approved installer link that
/// named it.
/// </summary>
internal sealed record WebsiteClientDownloads(
    string Version,
    IReadOnlyList<Uri> DownloadUris);
