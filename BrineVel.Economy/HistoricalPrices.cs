/*
 * Validates a quote batch and indexes it by item, with each item's quotes sorted oldest first. In
 * snapshot mode each item must have exactly one quote that expires after it was observed. Latest
 * then treats expired quotes as absent, and History returns nothing.
 */
namespace BrineVel.Economy;

public sealed class HistoricalPrices {
    readonly Dictionary<string, HistoricalQuote[]> _history;
    readonly Func<DateTimeOffset> _clock;

    public HistoricalBatch Batch { get; }
    public DateTimeOffset? CutoffAt { get; }
    public bool IsCurrentSnapshot => Batch.Mode == "signed-current-snapshot";

    public HistoricalPrices(HistoricalBatch batch, Func<DateTimeOffset>? clock = null) {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        if (batch.SchemaVersion != 1 || batch.Mode is not ("historical-test" or "signed-current-snapshot")
            || string.IsNullOrWhiteSpace(batch.BatchId) || batch.Quotes.Length > 1_000_000
            || batch.Quotes.Any(q => q.SalePrice <= 0 || string.IsNullOrWhiteSpace(q.BatchId) || string.IsNullOrWhiteSpace(q.ItemId) || string.IsNullOrWhiteSpace(q.Source)))
            throw new InvalidDataException("economy_history_invalid");
        Batch = batch;
        // The cutoff is the newest observation in the whole batch, not per item.
        CutoffAt = batch.Quotes.Length == 0 ? null : batch.Quotes.Max(q => q.ObservedAt);
        _history = batch.Quotes.GroupBy(q => q.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(q => q.ObservedAt).ToArray(), StringComparer.Ordinal);
        // Two quotes for one item at the same instant are rejected, so there is only one latest
        // quote.
        if (_history.Values.Any(points => points.GroupBy(q => q.ObservedAt).Any(g => g.Count() > 1)))
            throw new InvalidDataException("economy_history_duplicate_timestamp");
        if (IsCurrentSnapshot && (_history.Values.Any(points => points.Length != 1)
            || batch.Quotes.Any(q => q.ExpiresAt is null || q.ExpiresAt <= q.ObservedAt)))
            throw new InvalidDataException("economy_current_snapshot_invalid");
    }

    internal DateTimeOffset Now => _clock();

    public HistoricalQuote? Latest(string id) {
        var quote = _history.GetValueOrDefault(id)?.LastOrDefault();
        // Quotes are sorted ascending, so the last one is the newest; in snapshot mode it is
        // hidden once the clock reaches ExpiresAt.
        return IsCurrentSnapshot && quote?.ExpiresAt <= _clock() ? null : quote;
    }
    /// <summary>
    /// The window is inclusive at both ends. For example, a cutoff of 12:00 with a one-hour range
    /// keeps quotes from 11:00 to 12:00.
    /// </summary>
    public HistoricalQuote[] History(string id, TimeSpan range) => IsCurrentSnapshot || CutoffAt is not { } cutoff || !_history.TryGetValue(id, out var g)
        ? Array.Empty<HistoricalQuote>()
        : g.Where(q => q.ObservedAt >= cutoff - range && q.ObservedAt <= cutoff).ToArray();
}
