/*
 * Builds an economy catalog and a current price batch from a signed price snapshot, and passes
 * loadout queries through to a separate source. CatalogAsync always starts a fresh read and stores
 * it with its account under a lock. HistoryAsync reuses that stored read when the account matches,
 * so a catalog call followed by a history call for the same account shares one refresh. ReadAsync
 * turns the snapshot into catalog items and quotes. LiveReader supplies the production refresh and
 * reference reads, building its sync service on the first refresh.
 */
using BrineVel.Economy;
using BrineVel.PriceSync;
using BrineVel.Recognition;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace BrineVel.App;

internal sealed class SignedPriceEconomySource : IEconomySource, IDisposable
{
    private readonly Func<CancellationToken, Task<Snapshot>> refresh;
    private readonly IEconomySource loadoutSource;
    private readonly IDisposable? ownedReader;
    private readonly Func<EconomyCatalog?>? manufactureRules;
    private readonly Func<CancellationToken, Task<ManufactureReferenceQuote[]>>? manufactureReferences;
    private readonly object _gate = new();
    /// <summary>
    /// Latest read together with the account it was started for; null until the first catalog or
    /// history call, and only touched under _gate.
    /// </summary>
    private (string Account, Task<MarketBatch> Read)? _read;
    public SignedPriceEconomySource(Func<CancellationToken, Task<Snapshot>> refresh,
        IEconomySource loadoutSource, IDisposable? ownedReader = null,
        Func<EconomyCatalog?>? manufactureRules = null,
        Func<CancellationToken, Task<ManufactureReferenceQuote[]>>? manufactureReferences = null)
    { this.refresh = refresh; this.loadoutSource = loadoutSource; this.ownedReader = ownedReader; this.manufactureRules = manufactureRules;
        this.manufactureReferences = manufactureReferences; }
    public EconomySourceMode Mode => EconomySourceMode.SignedCurrentPrices;
    internal static SignedPriceEconomySource CreateProduction(string cacheRoot, EconomyClient loadouts)
    {
        LiveReader reader = new(cacheRoot);
        return new SignedPriceEconomySource(reader.RefreshAsync, loadouts, reader,
            PublicManufactureCatalog.TryLoad, reader.ReadReferencesAsync);
    }
    public async Task<EconomyCatalog> CatalogAsync(string account, CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        Task<MarketBatch> read;
        // Overwrites any cached read, even for the same account, so every catalog call triggers a
        // new refresh.
        lock (_gate) _read = (account, read = ReadAsync(cancellation));
        return (await read.ConfigureAwait(false)).Catalog;
    }
    public async Task<HistoricalBatch> HistoryAsync(string account, string? batchId, CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // Only the current snapshot exists, so a request for a specific batch id is rejected
        // instead of being answered with current prices.
        if (batchId is not null) throw new InvalidDataException("current_price_source_has_no_history");
        Task<MarketBatch> read;
        // Reuses the pending or finished read for the same account, otherwise starts one and
        // caches it; WaitAsync lets this caller stop waiting without cancelling a read that others
        // share.
        lock (_gate) read = (_read is { } current && current.Account == account
            ? current.Read
            : (_read = (account, ReadAsync(cancellation))).Value.Read);
        return (await read.WaitAsync(cancellation).ConfigureAwait(false)).Prices;
    }
    private async Task<MarketBatch> ReadAsync(CancellationToken cancellation)
    {
        string? batchId = null;
        Snapshot snapshot = await refresh(cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        batchId = snapshot.Manifest.VersionId;
        // Ordinal ordering by stable id makes item and quote order independent of the snapshot
        // dictionary's order.
        PriceItem[] items = snapshot.Items.Values.OrderBy(item => item.StableItemId, StringComparer.Ordinal).ToArray();
        EconomyCatalog catalog = new(1, "signed-v3-" + snapshot.Manifest.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture),
            items.Select(item =>
            {
                // Items missing from the definition catalog are still listed, with the default
                // category, rarity 0 and the per-piece unit; only round-priced items get the
                // per-round unit.
                ItemDefinitionCatalog.Default.TryGetStableId(item.StableItemId, out ItemDefinition? definition);
                return new EconomyItem(item.StableItemId, null, item.StandardName, definition?.Category ?? "未分类", definition?.Rarity ?? 0,
                    definition?.PricingUnit == ItemPricingUnit.Round ? "发" : "件");
            }).ToArray(),
            [], []) { ManufactureRules = manufactureRules?.Invoke() };
        // References are awaited after the snapshot, so a failure here fails the whole read and
        // nothing is cached as a success.
        catalog.ManufactureReferences = manufactureReferences is null ? [] : await manufactureReferences(cancellation).ConfigureAwait(false);
        // Every quote carries the manifest version id as its batch id.
        HistoricalQuote[] quotes = [.. items.Select(item => new HistoricalQuote(item.StableItemId, item.SalePrice,
            item.ObservedAt, item.SourceId, batchId) { ExpiresAt = item.ExpiresAt })];
        return new MarketBatch(catalog, new HistoricalBatch(1, "signed-current-snapshot", batchId, "服务器签名价格", quotes));
    }
    public Task<LoadoutSnapshot> LoadoutsAsync(string account, int lv, CancellationToken cancellation) => loadoutSource.LoadoutsAsync(account, lv, cancellation);
    public void Dispose() => ownedReader?.Dispose();
    private sealed record MarketBatch(EconomyCatalog Catalog, HistoricalBatch Prices);
    internal sealed class LiveReader(string cacheRoot) : IDisposable
    {
        /// <summary>
        /// Redirects are not followed and each request times out after 8 seconds; one client serves
        /// every reference read.
        /// </summary>
        private readonly HttpClient _referenceHttp = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        private HttpsPriceTransport? _transport;
        private PriceSyncService? _service;

        public async Task<Snapshot> RefreshAsync(CancellationToken cancellation)
        {
            // The first call loads price-sync.json from the application directory, builds a
            // verifier for the configured key id, opens the cache under cacheRoot and initializes
            // the service; later calls only sync.
            if (_service is null)
            {
                PriceReleaseConfiguration release = PriceReleaseConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "price-sync.json"));
                PackageVerifier verifier = new(release.Channel, new Dictionary<string, byte[]> { [release.KeyId] = Convert.FromBase64String(release.PublicKeyBase64) });
                _transport = new HttpsPriceTransport(PriceAccessMode.AnonymousReadOnly);
                _service = new PriceSyncService(_transport, verifier,
                    new PriceCache(Path.Combine(cacheRoot, "signed-prices", release.Channel), verifier), release.Channel);
                await _service.InitializeAsync(cancellation).ConfigureAwait(false);
            }
            await _service.SyncAsync(cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            SyncStatus status = _service.Status;
            // A reported sync error takes precedence; with no error and no snapshot, a generic
            // unavailable error is thrown.
            return status.Error is null ? status.Snapshot ?? throw new PriceSyncException("price_unavailable") : throw new PriceSyncException(status.Error);
        }
        public Task<ManufactureReferenceQuote[]> ReadReferencesAsync(CancellationToken cancellation) => new PublicManufactureReferenceSource(_referenceHttp).ReadAsync(cancellation);
        public void Dispose()
        {
            _transport?.Dispose();
            _referenceHttp.Dispose();
        }
    }
}
