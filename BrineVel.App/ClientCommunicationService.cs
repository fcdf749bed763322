/*
 * Fetches client announcements and the latest installer release over HTTPS, then checks every
 * field before returning anything. GetAnnouncementsAsync and GetLatestReleaseAsync both go through
 * GetAsync. GetAsync rejects any reply that is not a 200 JSON body within the size cap, reads the
 * body with a running byte count, and turns parse failures into the shared invalid-metadata
 * exception. ClientUpdatePolicy reuses the service's id and text checks to validate a release,
 * limits installer links to approved HTTPS hosts, and decides whether a release is newer than the
 * running version and agrees with the website listing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.App;

internal sealed record AnnouncementResponse(
    [property: JsonPropertyName("schema_version")]
    int SchemaVersion,
    [property: JsonPropertyName("items")]
    ClientAnnouncement[] Items);

internal sealed record ReleaseResponse(
    [property: JsonPropertyName("schema_version")]
    int SchemaVersion,
    [property: JsonPropertyName("release")]
    ClientInstallerRelease? Release);

internal sealed class ClientCommunicationService : IDisposable
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes. The cap is checked against the declared Content-Length
    /// and again against the bytes actually read, because the length header may be absent.
    /// </summary>
    internal const int MaximumResponseBytes = 8 * 1_024 * 1_024;
    internal static readonly Uri ApiOrigin = new("https://api.client-service.example/");

    private readonly HttpClient _client;
    /// <summary>
    /// Only a client built by the parameterless constructor is owned and disposed here; an injected
    /// client stays the caller's to dispose.
    /// </summary>
    private readonly bool _ownsClient;

    internal ClientCommunicationService()
        : this(CreateAnonymousClient(TimeSpan.FromSeconds(20)), ownsClient: true)
    {
    }

    internal ClientCommunicationService(HttpClient client, bool ownsClient = false)
    {
        // A client carrying any default header is refused, so these requests never pick up headers
        // such as authorization that were set for other traffic.
        if (client.DefaultRequestHeaders.Any())
        {
            throw new ArgumentException(
                "公告和更新请求必须使用独立的匿名客户端。",
                nameof(client));
        }
        _client = client;
        _ownsClient = ownsClient;
    }

    internal static HttpClient CreateAnonymousClient(TimeSpan timeout)
    {
        // With redirects off, a reply cannot send the request to another host. With cookies and
        // credentials off, none are attached.
        HttpClient client = new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            Timeout = timeout
        };
        return client;
    }

    internal async Task<IReadOnlyList<ClientAnnouncement>> GetAnnouncementsAsync(
        CancellationToken token = default)
    {
        var response = await GetAsync<AnnouncementResponse>(
            "api/v1/client/announcements",
            token).ConfigureAwait(false);
        // Only schema version 1 is accepted. A missing items array or more than 100 items rejects
        // the whole response.
        if (response.SchemaVersion != 1 || response.Items is null || response.Items.Length > 100)
        {
            throw InvalidMetadata();
        }
        foreach (var item in response.Items) ValidateAnnouncement(item);
        // Ids are compared ordinally, so "a" and "A" count as distinct. A duplicate fails the
        // response rather than being dropped.
        if (response.Items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count()
            != response.Items.Length)
        {
            throw InvalidMetadata();
        }
        // Descending on a bool puts pinned items first, so a pinned older item still sorts above
        // an unpinned newer one. Within each group, newer items come first.
        return response.Items.OrderByDescending(item => item.Pinned)
            .ThenByDescending(item => item.PublishedAt).ToArray();
    }

    internal async Task<ClientInstallerRelease?> GetLatestReleaseAsync(
        CancellationToken token = default)
    {
        var response = await GetAsync<ReleaseResponse>(
            "api/v1/client/releases/latest",
            token).ConfigureAwait(false);
        if (response.SchemaVersion != 1) throw InvalidMetadata();
        // A null release is returned as is; only a present release is validated.
        if (response.Release is not null) ClientUpdatePolicy.ValidateRelease(response.Release);
        return response.Release;
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken token)
    {
        // ApiOrigin ends with a slash, so the relative path resolves beneath the origin root.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ApiOrigin, path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // ResponseHeadersRead lets the status and headers be rejected before any of the body is
        // read.
        using var response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            token).ConfigureAwait(false);
        // A null Content-Length does not match "is > MaximumResponseBytes", so an undeclared
        // length passes here and is capped by the read loop.
        if (response.StatusCode != HttpStatusCode.OK ||
            !string.Equals(
                response.Content.Headers.ContentType?.MediaType,
                "application/json",
                StringComparison.OrdinalIgnoreCase) ||
            response.Content.Headers.ContentLength is > MaximumResponseBytes)
        {
            throw new ClientSupportException(
                "communication_unavailable",
                "暂时无法获取公告或更新信息，请稍后重试。");
        }
        await using var input = await response.Content.ReadAsStreamAsync(token)
            .ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8 * 1_024];
        int bytes;
        while ((bytes = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // The check runs before the write, so the buffer never exceeds the cap. With 8,388,000
            // bytes held, a further read of 1,000 bytes throws.
            if (output.Length + bytes > MaximumResponseBytes) throw InvalidMetadata();
            output.Write(buffer, 0, bytes);
        }
        try
        {
            // A JSON literal null deserializes to null and is treated as invalid metadata.
            return JsonSerializer.Deserialize<T>(output.ToArray())
                ?? throw InvalidMetadata();
        }
        catch (JsonException)
        {
            throw InvalidMetadata();
        }
    }

    internal static void ValidateAnnouncement(ClientAnnouncement item)
    {
        // Every failed field raises the same exception, so callers cannot tell which field was
        // wrong.
        if (item is null ||
            !ValidId(item.Id) ||
            item.Revision < 1 ||
            !ValidText(item.Title, 120, false) ||
            !ValidText(item.Content, 12_000, true) ||
            (item.Version is not null && !Auth.SemanticVersion.IsValid(item.Version)) ||
            item.PublishedAt == default ||
            item.UpdatedAt < item.PublishedAt)
        {
            throw InvalidMetadata();
        }
    }

    internal static bool ValidId(string? value)
        => value is not null && value.Length is > 0 and <= 128 &&
            value.All(character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '_');

    internal static bool ValidText(string? value, int maximum, bool allowEmpty)
        => value is not null && value.Length <= maximum &&
            (allowEmpty || !string.IsNullOrWhiteSpace(value)) &&
            value.All(character => !char.IsControl(character) || character is '\t' or '\n' or '\r');

    internal static ClientSupportException InvalidMetadata()
        => new("invalid_client_metadata", "公告或更新信息格式异常，请稍后重试。");

    public void Dispose()
    {
        if (_ownsClient) _client.Dispose();
    }
}

internal static class ClientUpdatePolicy
{
    /// <summary>
    /// 8L × 1024³ = 8,589,934,592 bytes. The long literal keeps the product from overflowing int.
    /// </summary>
    internal const long MaximumInstallerBytes = 8L * 1_024 * 1_024 * 1_024;

    internal static void ValidateRelease(ClientInstallerRelease release)
    {
        // The version must parse and carry no prerelease part. The size must lie between 2 bytes
        // and the cap, and the hash must be 64 hex digits in either case. The URL check comes
        // before "new Uri", so short-circuiting stops a malformed URL from throwing there. For
        // version 1.2.3, the decoded file name must start with "BrineVel-v1.2.3-".
        if (!ClientCommunicationService.ValidId(release.Id) ||
            release.Revision < 1 ||
            !Auth.SemanticVersion.TryParse(release.Version, out var version) ||
            version!.Prerelease is not null ||
            release.ArchiveSizeBytes is < 2 or > MaximumInstallerBytes ||
            release.Sha256 is not { Length: 64 } ||
            !release.Sha256.All(char.IsAsciiHexDigit) ||
            release.PublishedAt == default ||
            !ClientCommunicationService.ValidText(release.Notes, 12_000, true) ||
            !IsApprovedInstallerUri(release.DownloadUrl) ||
            !Uri.UnescapeDataString(Path.GetFileName(new Uri(release.DownloadUrl)
                    .AbsolutePath)).StartsWith(
                "BrineVel-v" + release.Version + "-", StringComparison.OrdinalIgnoreCase))
        {
            throw ClientCommunicationService.InvalidMetadata();
        }
    }

    internal static bool IsApprovedInstallerUri(string? value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
           uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 &&
           string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) &&
           string.IsNullOrEmpty(uri.Fragment) &&
           ClientSupportService.ApprovedDownloadHost(uri.Host) &&
           uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
           !Uri.UnescapeDataString(uri.AbsolutePath).Contains('\\');

    internal static bool IsNewerMatchingRelease(
        string current,
        ClientInstallerRelease release,
        WebsiteClientDownloads website)
    {
        // An invalid release throws before the current version is checked.
        ValidateRelease(release);
        if (!Auth.SemanticVersion.IsValid(current))
        {
            throw new ArgumentException("当前版本无效。", nameof(current));
        }
        // The release must be strictly greater than the running version and must equal the website
        // version exactly. Its normalized absolute URI must also appear among the website's
        // download URIs.
        return Auth.SemanticVersion.Compare(release.Version, current) > 0 &&
               string.Equals(release.Version, website.Version, StringComparison.Ordinal) &&
               website.DownloadUris.Any(uri => string.Equals(
                   uri.AbsoluteUri,
                   new Uri(release.DownloadUrl).AbsoluteUri,
                   StringComparison.Ordinal));
    }

    internal static bool SameInstallerIdentity(
        ClientInstallerRelease expected,
        ClientInstallerRelease? latest)
        => latest is not null &&
           expected.Id == latest.Id && expected.Version == latest.Version &&
           expected.DownloadUrl == latest.DownloadUrl &&
           expected.ArchiveSizeBytes == latest.ArchiveSizeBytes &&
           string.Equals(expected.Sha256, latest.Sha256, StringComparison.OrdinalIgnoreCase);
}

internal static class ClientFeatureVisibility
{
    /// <summary>
    /// Only these exact, case-sensitive names are visible; any other name is hidden.
    /// </summary>
    internal static bool IsVisible(string feature) => feature switch
    {
        "Recognition" or "SeasonTasks" or "Optimization" or "Economy" or "Price"
            or "PriceTools" or "Map" => true,
        _ => false
    };
}

internal sealed record ClientDownloadProgress(long DownloadedBytes, long TotalBytes)
{
    /// <summary>
    /// For 50 of 200 bytes the result is 25. An over-reported DownloadedBytes is clamped to 100.
    /// </summary>
    internal double Percent => Math.Clamp(
        100.0 * DownloadedBytes / TotalBytes,
        0,
        100);
}
