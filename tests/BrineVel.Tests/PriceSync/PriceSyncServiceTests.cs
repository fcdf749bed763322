/*
 * Tests the price sync service end to end against a signed in-memory feed and a cache in a
 * temporary folder. A first sync verifies and commits the full package, and a later one applies a
 * delta. A not-modified reply, tampered delivery or a 403 keeps the last good snapshot. A new
 * service over the same folder restores it from the cache.
 */
using System.Net;
using BrineVel.PriceSync;

namespace BrineVel.Tests.PriceSync;

public sealed class PriceSyncServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named folder, and Dispose deletes it along with its
    /// contents.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinevel-sync-" + Guid.NewGuid().ToString("N"));
    private readonly SignedFeed _feed = new();
    private static readonly DateTimeOffset Observed = DateTimeOffset.UtcNow.AddHours(-2);
    private static readonly PriceItem[] Revision1 =
        [SignedFeed.Item(1, "AKM突击步枪", 50000, Observed), SignedFeed.Item(2, "7.62x39mm PS", 900, Observed)];

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

    /// <summary>
    /// The cache and the service share one verifier from the feed, so cached packages are checked
    /// against the same keys as downloads.
    /// </summary>
    private PriceSyncService Service(HttpsPriceTransport? transport = null) =>
        new(transport ?? new HttpsPriceTransport(PriceAccessMode.AnonymousReadOnly, new ReplyHandler(_feed.Respond)),
            _feed.Verifier(), new PriceCache(_root, _feed.Verifier()), SignedFeed.Channel);

    /// <summary>
    /// Publishes revision 1 with the two items and completes one sync, which is the shared starting
    /// state of most tests.
    /// </summary>
    private async Task<PriceSyncService> SyncedOnce()
    {
        _feed.Publish(1, Revision1);
        var service = Service();
        await service.SyncAsync();
        return service;
    }

    [Fact]
    public async Task FirstSyncVerifiesFullPackageAndCommitsIt()
    {
        var service = await SyncedOnce();

        Assert.Null(service.Status.Error);
        Assert.Equal(50000, service.Status.Snapshot!.Items["df-tid-1"].SalePrice);
        // A separate cache instance over the same folder reads revision 1 back, which shows the
        // commit reached disk.
        Assert.Equal(1, new PriceCache(_root, _feed.Verifier()).Load(DateTimeOffset.UtcNow)!.Snapshot.Manifest.Revision);
    }

    [Fact]
    public async Task LaterSyncAppliesDelta()
    {
        var service = await SyncedOnce();
        var later = SignedFeed.Item(2, "7.62x39mm PS", 950, Observed.AddHours(1));
        _feed.Publish(2, [Revision1[0], later], deltaBase: 1, upserts: [later]);
        // Clearing the request log leaves only the paths of the second sync for the checks below.
        _feed.Requested.Clear();

        await service.SyncAsync();

        Assert.Null(service.Status.Error);
        Assert.Equal(950, service.Status.Snapshot!.Items["df-tid-2"].SalePrice);
        Assert.Contains(_feed.Requested, path => path.EndsWith("/delta", StringComparison.Ordinal));
        Assert.DoesNotContain(_feed.Requested, path => path.EndsWith("/full", StringComparison.Ordinal));
    }

    [Fact]
    public async Task NotModifiedKeepsLastGoodSnapshot()
    {
        var service = await SyncedOnce();
        _feed.ManifestStatus = HttpStatusCode.NotModified;

        await service.SyncAsync();

        Assert.Null(service.Status.Error);
        Assert.Equal("已是最新 Revision", service.Status.Connection);
        Assert.Equal(1, service.Status.Snapshot!.Manifest.Revision);
    }

    [Theory]
    [InlineData(true, false, "signature_invalid")]
    [InlineData(false, true, "gzip_integrity")]
    public async Task TamperedDeliveryIsRefusedAndLastGoodStays(bool signature, bool gzip, string code)
    {
        var service = await SyncedOnce();
        // Revision 2 would drop the first item's price to 1, but either tampering must stop it
        // from being applied.
        _feed.Publish(2, [SignedFeed.Item(1, "AKM突击步枪", 1, Observed.AddHours(1)), Revision1[1]], tamperSignature: signature, tamperGzip: gzip);

        await service.SyncAsync();

        Assert.Equal(code, service.Status.Error);
        Assert.Equal(1, service.Status.Snapshot!.Manifest.Revision);
        // Both the in-memory snapshot and the cache on disk stay at revision 1.
        Assert.Equal(1, new PriceCache(_root, _feed.Verifier()).Load(DateTimeOffset.UtcNow)!.Snapshot.Manifest.Revision);
    }

    [Fact]
    public async Task InitializeRestoresCacheAfterRestart()
    {
        await SyncedOnce();
        var restarted = Service();

        // The restarted service restores both items from the cache without any sync.
        await restarted.InitializeAsync();

        Assert.Null(restarted.Status.Error);
        Assert.Equal(2, restarted.Status.Snapshot!.Items.Count);
    }

    [Theory]
    [InlineData(false, "anonymous_denied")]
    [InlineData(true, "token_revoked")]
    public async Task Http403DropsTokenAndKeepsLastGood(bool authenticated, string code)
    {
        var store = new MemoryCredentials(new TokenPair("bearer", "access", new string('r', 40), 900));
        var handler = new ReplyHandler(_ => new HttpResponseMessage(HttpStatusCode.Forbidden));
        var service = Service(authenticated ? new HttpsPriceTransport(store, handler) : new HttpsPriceTransport(PriceAccessMode.AnonymousReadOnly, handler));

        await service.SyncAsync();

        Assert.Equal(code, service.Status.Error);
        Assert.Equal("已收回访问凭据，保留 LKG", service.Status.Connection);
        // The anonymous transport never used the store, so its tokens stay; the authenticated
        // transport clears them after the 403.
        Assert.Equal(authenticated, store.Tokens is null);
    }
}
