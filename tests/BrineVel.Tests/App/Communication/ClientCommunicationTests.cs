using System.Net;
using System.Security.Cryptography;
using BrineVel.App;

namespace BrineVel.Tests.App.Communication;

public sealed class ClientCommunicationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brinevel-communication-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private const string InstallerUrl = "https://download.client-portal.example/v1.4.0/BrineVel-v1.4.0-setup.exe";

    private static string Announcement(string id, bool pinned, string published) =>
        $$"""{"id":"{{id}}","revision":2,"title":"公告 {{id}}","content":"内容","version":null,"pinned":{{(pinned ? "true" : "false")}},"published_at":"{{published}}","updated_at":"{{published}}"}""";

    /// <summary>
    /// An empty sha256 stands for 64 'a' characters. The default size 4 equals the length of
    /// Installer.
    /// </summary>
    private static string Release(string sha256 = "", string url = InstallerUrl, long size = 4) =>
        $$"""{"schema_version":1,"release":{"id":"release-140","revision":1,"version":"1.4.0","download_url":"{{url}}","archive_size_bytes":{{size}},"sha256":"{{(sha256.Length == 0 ? new string('a', 64) : sha256)}}","published_at":"2026-03-01T00:00:00Z","notes":"修复"}""" + "}";

    private const string Website = "<p><a href=\"" + InstallerUrl + "\">Windows 下载</a></p>";

    private static ClientCommunicationService Service(string body, string mediaType = "application/json") =>
        new(new HttpClient(new ReplyHandler(_ => ReplyHandler.Reply(body, mediaType))));

    [Fact]
    public async Task AnnouncementsRefreshIntoTheStorePinnedFirstAndUnread()
    {
        var path = Path.Combine(_root, "client-announcements.json");
        var store = new ClientAnnouncementStore(path);
        // The server lists the newer unpinned item first. The store must still order pinned first.
        using var service = Service($$"""{"schema_version":1,"items":[{{Announcement("new", false, "2026-03-02T00:00:00Z")}},{{Announcement("pinned", true, "2026-03-01T00:00:00Z")}}]}""");

        store.ReplaceFromServer(await service.GetAnnouncementsAsync(), DateTimeOffset.UtcNow);

        Assert.Equal(["pinned", "new"], store.Items.Select(item => item.Id));
        Assert.Equal(2, store.UnreadCount);
        // MarkRead must persist, as the reload from the same path shows one unread.
        store.MarkRead(store.Items.Take(1));
        var reloaded = new ClientAnnouncementStore(path);
        Assert.Equal(2, reloaded.Items.Count);
        Assert.Equal(1, reloaded.UnreadCount);
    }

    [Theory]
    [InlineData("""{"schema_version":2,"items":[]}""", "application/json")]
    [InlineData("""{"schema_version":1,"items":[A,A]}""", "application/json")]
    [InlineData("""{"schema_version":1,"items":[""", "application/json")]
    [InlineData("""{"schema_version":1,"items":[]}""", "text/html")]
    public async Task MalformedAnnouncementsAreRefusedAndTheStoredCopyStays(string body, string mediaType)
    {
        // Each A becomes an identical announcement, giving duplicate ids.
        body = body.Replace("A", Announcement("same", false, "2026-03-01T00:00:00Z"));
        var store = new ClientAnnouncementStore(Path.Combine(_root, "client-announcements.json"));
        // The store is filled first, so the test can show that a refused refresh leaves it as it
        // was.
        using (var good = Service($$"""{"schema_version":1,"items":[{{Announcement("kept", false, "2026-03-01T00:00:00Z")}}]}"""))
        {
            store.ReplaceFromServer(await good.GetAnnouncementsAsync(), DateTimeOffset.UtcNow);
        }
        using var service = Service(body, mediaType);

        await Assert.ThrowsAsync<ClientSupportException>(() => service.GetAnnouncementsAsync());
        Assert.Equal("kept", Assert.Single(store.Items).Id);
    }

    [Fact]
    public async Task LatestReleaseIsReadAndAnAbsentOneIsNull()
    {
        using var service = Service(Release());
        var release = await service.GetLatestReleaseAsync();
        Assert.Equal("1.4.0", release!.Version);
        Assert.Equal(InstallerUrl, release.DownloadUrl);

        using var none = Service("""{"schema_version":1,"release":null}""");
        Assert.Null(await none.GetLatestReleaseAsync());
    }

    [Theory]
    [InlineData("https://evil.example/v1.4.0/BrineVel-v1.4.0-setup.exe")]
    [InlineData("https://download.client-portal.example/v1.4.0/BrineVel-v1.3.0-setup.exe")]
    [InlineData("http://download.client-portal.example/v1.4.0/BrineVel-v1.4.0-setup.exe")]
    public async Task AReleaseOutsideTheApprovedInstallerIsRefused(string url)
    {
        using var service = Service(Release(url: url));
        var error = await Assert.ThrowsAsync<ClientSupportException>(() => service.GetLatestReleaseAsync());
        Assert.Equal("invalid_client_metadata", error.Code);
    }

    [Fact]
    public async Task UpdateCheckConfirmsTheReleaseTheWebsiteLists()
    {
        using var website = new ClientSupportService(new HttpClient(new ReplyHandler(_ => ReplyHandler.Reply(Website, "text/html"))));

        // The HTML lists the 1.4.0 installer, which is newer than 1.3.6.
        var check = await website.CheckForUpdatesAsync("1.3.6");
        Assert.True(check.IsUpdateAvailable);
        Assert.Equal("1.4.0", check.LatestVersion);
    }

    [Theory]
    [InlineData("1.3.6", "1.4.0", InstallerUrl, true)]
    [InlineData("1.4.0", "1.4.0", InstallerUrl, false)]
    [InlineData("1.3.6", "1.4.1", InstallerUrl, false)]
    [InlineData("1.3.6", "1.4.0", "https://download.client-portal.example/v1.4.0/BrineVel-v1.4.0-full.exe", false)]
    public async Task ANewerReleaseCountsOnlyWhenTheWebsiteListsTheSameVersionAndUrl(
        string current, string websiteVersion, string websiteUrl, bool expected)
    {
        using var service = Service(Release());
        var release = (await service.GetLatestReleaseAsync())!;
        Assert.Equal(expected, ClientUpdatePolicy.IsNewerMatchingRelease(
            current, release, new WebsiteClientDownloads(websiteVersion, [new Uri(websiteUrl)])));
    }

    [Fact]
    public void WebsiteDownloadLinksNameOneVersion()
    {
        // The foreign host and the macOS link are ignored. Nested markup in the link text still
        // counts as a Windows download.
        var downloads = ClientSupportService.ReadWebsiteDownloads("""
            <a href="https://evil.example/v9.9.9/BrineVel-v9.9.9-setup.exe">Windows 下载</a>
            <a href="/v1.4.0/BrineVel-v1.4.0-setup.exe"><b>Windows</b> 下载</a>
            <a href="https://download.client-portal.example/BrineVel-v1.4.0-portable.zip">Download for Windows</a>
            <a href="/BrineVel-v2.0.0.exe">macOS 下载</a>
            """);

        Assert.Equal("1.4.0", downloads.Version);
        // The relative link is resolved against the www host.
        Assert.Equal(
            ["https://download.client-portal.example/BrineVel-v1.4.0-portable.zip",
             "https://www.client-portal.example/v1.4.0/BrineVel-v1.4.0-setup.exe"],
            downloads.DownloadUris.Select(uri => uri.AbsoluteUri).Order());
    }

    [Theory]
    [InlineData("""<a href="/v1.4.0/BrineVel-v1.4.0.exe">Windows 下载</a><a href="/v1.5.0/BrineVel-v1.5.0.exe">Windows 下载</a>""", "website_version_unavailable")]
    [InlineData("""<a href="/v1.4.0/BrineVel-v1.3.0-setup.exe">Windows 下载</a>""", "website_version_ambiguous")]
    [InlineData("""<a href="https://evil.example/v1.4.0/BrineVel-v1.4.0.exe">Windows 下载</a>""", "website_version_unavailable")]
    public void WebsiteWithoutOneConfirmedVersionIsRefused(string html, string code)
    {
        var error = Assert.Throws<ClientSupportException>(() => ClientSupportService.ReadWebsiteDownloads(html));
        Assert.Equal(code, error.Code);
    }

    /// <summary>
    /// Starts with MZ so the header check passes.
    /// </summary>
    private static byte[] Installer => [(byte)'M', (byte)'Z', 1, 2];

    private static async Task<ClientInstallerRelease> ReleaseFor(byte[] bytes)
    {
        // Convert.ToHexString gives upper-case hex, while the cached file name uses lower case.
        using var service = Service(Release(Convert.ToHexString(SHA256.HashData(bytes)), size: bytes.Length));
        return (await service.GetLatestReleaseAsync())!;
    }

    [Fact]
    public async Task InstallerDownloadIsVerifiedAndCachedUnderItsHash()
    {
        var release = await ReleaseFor(Installer);
        using var download = new ClientInstallerDownload(new HttpClient(new ReplyHandler(
            _ => ReplyHandler.Reply(Installer, "application/octet-stream"))));

        var path = await download.DownloadAsync(release, _root);

        Assert.Equal("BrineVel-update-" + release.Sha256.ToLowerInvariant() + ".exe", Path.GetFileName(path));
        Assert.Equal(Installer, File.ReadAllBytes(path));
    }

    [Theory]
    [InlineData("hash", "installer_integrity_failed")]
    [InlineData("header", "installer_integrity_failed")]
    [InlineData("size", "installer_unavailable")]
    [InlineData("status", "installer_unavailable")]
    public async Task ABadInstallerIsRefusedAndNothingIsLeft(string fault, string code)
    {
        // header serves PK bytes, hash pins the digest of other bytes, size serves one extra byte,
        // and status answers 206.
        var served = fault == "header" ? new byte[] { (byte)'P', (byte)'K', 1, 2 } : Installer;
        var release = await ReleaseFor(fault == "hash" ? [(byte)'M', (byte)'Z', 9, 9] : served);
        if (fault == "size") served = [.. served, 0];
        using var download = new ClientInstallerDownload(new HttpClient(new ReplyHandler(
            _ => ReplyHandler.Reply(served, "application/octet-stream",
                fault == "status" ? HttpStatusCode.PartialContent : HttpStatusCode.OK))));

        var error = await Assert.ThrowsAsync<ClientSupportException>(() => download.DownloadAsync(release, _root));

        Assert.Equal(code, error.Code);
        // No partial or temporary file may remain after a refusal.
        Assert.Empty(Directory.EnumerateFiles(_root));
    }
}
