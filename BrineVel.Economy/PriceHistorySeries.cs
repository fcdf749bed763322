/*
 * Builds a price history for one item over a fixed time window from raw observations. Create
 * checks its arguments, caps the input and rejects the whole batch if any observation is
 * malformed. It then keeps observations inside the window, groups them by instant, and picks one
 * selected observation per instant. The file also declares source modes and asynchronous
 * interfaces for reading economy data and per-item price history.
 */
using System.Collections.Immutable;

namespace BrineVel.Economy;

public sealed class PriceHistorySeries
{
    /// <summary>
    /// Create reads at most one more than this, so oversized input is detected without enumerating
    /// all of it.
    /// </summary>
    public const int MaximumObservations = 100000;

    public string StableItemId { get; }
    public DateTimeOffset WindowStart { get; }
    public DateTimeOffset WindowEnd { get; }

    public ImmutableArray<PriceHistorySample> Samples { get; }

    public DateTimeOffset? FirstObservedAt => Samples.IsEmpty ? null : Samples[0].Selected.ObservedAt;
    public DateTimeOffset? LastObservedAt => Samples.IsEmpty ? null : Samples[^1].Selected.ObservedAt;
    /// <summary>
    /// Worked example: first price 200 and last price 250 give (250 - 200) / 200 * 100 = 25.
    /// Division by zero cannot occur, because Create rejects non-positive prices and the
    /// constructor is private.
    /// </summary>
    public decimal? ObservedChangePercent =>
        Samples.Length < 2 ? null : (Samples[^1].Selected.SalePrice - Samples[0].Selected.SalePrice) / Samples[0].Selected.SalePrice * 100m;

    private PriceHistorySeries(
        string stableItemId,
        DateTimeOffset start,
        DateTimeOffset end,
        ImmutableArray<PriceHistorySample> samples)
    {
        StableItemId = stableItemId;
        WindowStart = start;
        WindowEnd = end;
        Samples = samples;
    }

    public static PriceHistorySeries Create(
        string stableItemId,
        DateTimeOffset windowEnd,
        TimeSpan range,
        IEnumerable<PriceHistoryObservation> observations)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableItemId);
        ArgumentNullException.ThrowIfNull(observations);
        // Only these four window lengths are accepted.
        if (range != TimeSpan.FromHours(24) && range != TimeSpan.FromHours(72) &&
            range != TimeSpan.FromDays(7) && range != TimeSpan.FromDays(30))
        {
            throw new ArgumentOutOfRangeException(nameof(range));
        }

        var end = windowEnd.ToUniversalTime();
        // Rejects a default end and any end too close to MinValue, so the subtraction below cannot
        // underflow.
        if (end == default || end - DateTimeOffset.MinValue < range) throw new ArgumentOutOfRangeException(nameof(windowEnd));
        var start = end - range;

        var supplied = observations.Take(MaximumObservations + 1).ToArray();
        if (supplied.Length > MaximumObservations)
            throw new InvalidDataException("price_history_too_many_observations");
        foreach (var observation in supplied)
        {
            // Every supplied observation is checked, including those outside the window. Prices
            // must be positive whole numbers no larger than long.MaxValue.
            if (observation is null ||
                observation.StableItemId != stableItemId ||
                observation.SalePrice <= 0 ||
                observation.SalePrice > long.MaxValue ||
                decimal.Truncate(observation.SalePrice) != observation.SalePrice ||
                observation.ObservedAt == default ||
                observation.Revision < 1 ||
                string.IsNullOrWhiteSpace(observation.SourceId) ||
                observation.SourceKind is not null && string.IsNullOrWhiteSpace(observation.SourceKind) ||
                observation.SnapshotId is not null && string.IsNullOrWhiteSpace(observation.SnapshotId) ||
                observation.ExpiresAt is { } expiry && expiry <= observation.ObservedAt)
            {
                throw new InvalidDataException("price_history_observation_invalid");
            }
        }

        // The window is half-open, [start, end). Grouping by UTC instant merges equal instants
        // written with different offsets, and samples come out in ascending time.
        var samples = ImmutableArray.ToImmutableArray(supplied
            .Where(p => p.ObservedAt >= start && p.ObservedAt < end)
            .GroupBy(p => p.ObservedAt.ToUniversalTime())
            .OrderBy(g => g.Key)
            .Select(group =>
            {
                // Highest revision comes first. Ties are broken ordinally by snapshot, then
                // source, then kind, so the selection does not depend on input order.
                var ordered = ImmutableArray.ToImmutableArray(group
                    .Distinct()
                    .OrderByDescending(p => p.Revision)
                    .ThenBy(p => p.SnapshotId, StringComparer.Ordinal)
                    .ThenBy(p => p.SourceId, StringComparer.Ordinal)
                    .ThenBy(p => p.SourceKind, StringComparer.Ordinal));
                var highestRevision = ordered[0].Revision;
                // Several observations at the top revision are allowed only if they all share one
                // price.
                if (ordered.Where(p => p.Revision == highestRevision).Select(p => p.SalePrice).Distinct().Skip(1).Any())
                    throw new InvalidDataException("price_history_conflicting_highest_revision");
                // The first ordered observation becomes the selection, and the full ordered group
                // is kept alongside it.
                return new PriceHistorySample(ordered[0], ordered);
            }));

        return new PriceHistorySeries(stableItemId, start, end, samples);
    }
}

public enum EconomySourceMode
{
    AuthenticatedHttp,
    OfflineHistoryReplay,
    SignedCurrentPrices
}

public interface IEconomySource
{
    EconomySourceMode Mode { get; }
    Task<EconomyCatalog> CatalogAsync(string account, CancellationToken cancellation);
    Task<HistoricalBatch> HistoryAsync(string account, string batchId, CancellationToken cancellation);
    Task<LoadoutSnapshot> LoadoutsAsync(string account, int lv, CancellationToken cancellation);
}

public interface IItemPriceHistorySource
{
    string SourceLabel { get; }
    /// <summary>
    /// Only SourceLabel and this read are required of a price history source; endAt may be null.
    /// </summary>
    Task<PriceHistoryRead> ReadAsync(
        string account,
        string stableItemId,
        TimeSpan range,
        DateTimeOffset? endAt,
        CancellationToken cancellation);
}
