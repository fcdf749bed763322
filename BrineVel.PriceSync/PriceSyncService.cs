/*
 * Runs price synchronisation. A one-slot semaphore plus the cache file lock serialise
 * InitializeAsync and SyncAsync, and results go out as an immutable SyncStatus swapped in with
 * Volatile. A sync loads the cached chain, then requests the manifest with the known revision. On
 * 304 it keeps the cache. On 200 it verifies the manifest, picks a delta or a full package,
 * downloads and verifies it, and commits the new chain. Fail maps errors to codes while the
 * previous snapshot stays in the status.
 */
using System.Net;
namespace BrineVel.PriceSync;
public sealed record SyncStatus(Snapshot? Snapshot, DateTimeOffset? LastSuccess, string Connection, string? Error) {
    public Exception? LastException { get; init; }
}
public sealed class PriceSyncService {
    private HttpsPriceTransport _transport;
    private PackageVerifier _verifier;
    private PriceCache _cache;
    private string _channel;
    private readonly SemaphoreSlim _gate = new(1, 1); private SyncStatus _status = new(null, null, "尚未连接", null);
    public PriceSyncService(HttpsPriceTransport transport, PackageVerifier verifier, PriceCache cache, string channel) { _transport = transport; _verifier = verifier; _cache = cache; _channel = channel; }
    /// <summary>
    /// Readers get the latest whole status record without taking the semaphore.
    /// </summary>
    public SyncStatus Status => Volatile.Read(ref _status);
    public Task InitializeAsync(CancellationToken cancellation = default) => Task.Run(async () => {
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        // Only local data is read here, with no network call. A successful fallback to
        // previous.json is reported through Error.
        try { using var _ = _cache.Acquire(); var loaded = _cache.Load(DateTimeOffset.UtcNow); Volatile.Write(ref _status, new SyncStatus(loaded?.Snapshot, null, loaded is null ? "无 V3 缓存，手动同步" : "已验证本地 LKG，尚未连接", loaded?.RecoveredPrevious == true ? "active_invalid_previous_restored" : null)); }
        catch (Exception error) { Fail(error); }
        finally { _gate.Release(); }
    }, cancellation);
    public Task SyncAsync(CancellationToken cancellation = default) => Task.Run(async () => {
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            using var _ = _cache.Acquire();
            var loaded = _cache.Load(DateTimeOffset.UtcNow); var previous = loaded?.Snapshot;
            // known is 0 when no cache loaded, so the server sees a client with nothing.
            var response = await _transport.GetAsync($"api/v3/manifest?channel={_channel}&known={previous?.Manifest.Revision ?? 0}&envelope={PriceSyncClient.SupportedEnvelope}", null, 64 * 1024 + 1, cancellation).ConfigureAwait(false);
            if (response.Status == HttpStatusCode.NotModified) {
                // A 304 is accepted only when there is a cached snapshot to keep.
                PackageVerifier.Require(loaded is not null, "manifest_304_without_cache");
                Volatile.Write(ref _status, new SyncStatus(previous, DateTimeOffset.UtcNow, "已是最新 Revision", null));
                return;
            }
            PackageVerifier.Require(response.Status == HttpStatusCode.OK, "manifest_unexpected_status");
            var delivery = _verifier.VerifyManifest(response.Body, DateTimeOffset.UtcNow); var allowDelta = false;
            // This is the budget left after the current bundle's serialized size. For example, a
            // 10 MiB bundle leaves 54 MiB for a delta.
            var before = PriceCache.MaxCacheBytes - (loaded is null ? 0 : PriceJson.Write(loaded.Bundle).Length);
            PackageVerifier.Require(delivery.Manifest.Full.SizeBytes <= PriceCache.MaxCacheBytes, "package_size_exceeds_budget");
            // A delta is considered only when the chain has room for one more entry and the
            // manifest revision is newer.
            if (loaded is not null && previous is not null && loaded.Bundle.Packages.Length < PriceCache.MaxChain && delivery.Manifest.Revision > previous.Manifest.Revision) {
                var gap = delivery.Manifest.Revision - previous.Manifest.Revision;
                if (delivery.Manifest.Delta is not null && gap <= PriceSyncClient.MaxDeltaGap && delivery.Manifest.Delta.SizeBytes <= before) {
                    // A delta also needs a Fresh or Partial snapshot, verified under 48 hours ago,
                    // whose authentication matches the transport's current identity.
                    allowDelta = previous.State is Freshness.Fresh or Freshness.Partial && previous.IsAuthenticated == _transport.HasIdentity && DateTimeOffset.UtcNow - previous.VerifiedAt < TimeSpan.FromHours(48);
                }
            }
            var gzip = await Download(delivery, allowDelta, cancellation).ConfigureAwait(false);
            _verifier.VerifyPackage(delivery, response.Body, gzip, allowDelta, previous, DateTimeOffset.UtcNow);
            var entries = new List<CachedPackage>();
            // A delta appends to the existing chain, while a full package starts a new one-entry
            // chain.
            if (allowDelta && loaded is not null) entries.AddRange(loaded.Bundle.Packages);
            entries.Add(new CachedPackage(response.Body, gzip, allowDelta, _transport.HasIdentity));
            var bundle = new CacheBundle(entries.ToArray());
            // The published snapshot is the one Commit rebuilds by revalidating the whole chain.
            Volatile.Write(ref _status, new SyncStatus(_cache.Commit(bundle, DateTimeOffset.UtcNow, loaded?.RecoveredPrevious == true), DateTimeOffset.UtcNow, "已连接并通过校验", null));
        }
        catch (HttpPriceException error) when (error.StatusCode == HttpStatusCode.Forbidden) {
            // A 403 drops the token but keeps the current snapshot in the status. HasIdentity
            // selects between token_revoked and anonymous_denied.
            try { _transport.InvalidateToken(); Volatile.Write(ref _status, Status with { Connection = "已收回访问凭据，保留 LKG", Error = _transport.HasIdentity ? "token_revoked" : "anonymous_denied", LastException = error }); }
            catch (Exception wipeError) { Fail(wipeError); }
        }
        catch (Exception error) { Fail(error); }
        finally { _gate.Release(); }
    }, cancellation);
    private async Task<byte[]> Download(Delivery delivery, bool delta, CancellationToken cancellation) {
        var package = delta ? delivery.Manifest.Delta! : delivery.Manifest.Full;
        // The manifest's size is the download cap. The checked cast throws OverflowException above
        // int.MaxValue, and Fail reports that as price_validation_failed.
        var response = await _transport.GetAsync(package.DownloadUrl, null, checked((int)package.SizeBytes), cancellation).ConfigureAwait(false);
        // Any status other than 200 is rejected here, including 304.
        PackageVerifier.Require(response.Status == HttpStatusCode.OK, "package_unexpected_304");
        return response.Body;
    }
    private void Fail(Exception error) {
        // Checks run in order: PriceSyncException supplies its message as the code, then
        // cancellation, network, file I/O, and finally everything else.
        var code = error is PriceSyncException ? error.Message : error is OperationCanceledException ? "sync_cancelled" : error is HttpRequestException network ? HttpsPriceTransport.GetNetworkErrorCode(network) : error is IOException or UnauthorizedAccessException ? "cache_io_failed" : "price_validation_failed";
        Volatile.Write(ref _status, Status with { Connection = "连接失败，保留 LKG", Error = code, LastException = error });
    }
}
