/*
 * Reads and checks a JSON page of historical price points for one item. Read parses the bytes once
 * to reject any object that repeats a property name, then deserializes them with options whose
 * converter accepts only UTC timestamps with up to six fractional digits, and then has Validate
 * enforce the page contract. Contract breaches raise one InvalidDataException message, while
 * malformed JSON or timestamps surface as JsonException. The two records carry single observations
 * and a selected sample together with the observations behind it.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BrineVel.Economy;

public static class PriceHistoryWire
{
    /// <summary>
    /// Only spans of exactly 24, 72, 168 or 720 hours have a name, so a 48-hour range throws.
    /// </summary>
    public static string RangeName(TimeSpan range) => range.TotalHours switch { 24 => "24h", 72 => "72h", 168 => "7d", 720 => "30d", _ => throw new ArgumentOutOfRangeException(nameof(range)) };
    /// <summary>
    /// Converts to UTC first, so 10:00 at +02:00 is written as 08:00:00.000000Z, always with six
    /// fraction digits.
    /// </summary>
    public static string Timestamp(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// Copies the shared EconomyJson options, so adding this converter leaves the shared instance
    /// unchanged.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() { var o = new JsonSerializerOptions(EconomyJson.Options); o.Converters.Add(new UtcMicrosecondConverter()); return o; }
    public static JsonSerializerOptions Options { get; } = CreateOptions();
    private sealed class UtcMicrosecondConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var text = reader.GetString();
            // The pattern requires a trailing Z and at most six fraction digits, so a "+00:00"
            // suffix fails before parsing, and TryParse still rejects impossible values such as
            // month 13.
            if (text is null || !Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,6})?Z$", RegexOptions.CultureInvariant)
                || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)) throw new JsonException("history_timestamp_invalid");
            return value;
        }
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) => writer.WriteStringValue(Timestamp(value));
    }
    public static PriceHistoryPage Read(byte[] bytes, string id, TimeSpan range, int limit)
    {
        // The bytes are parsed twice, and this first pass is disposed before deserialization, so
        // typed reading never has to choose between repeated names.
        using (var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 }))
            CheckDuplicates(doc.RootElement);
        var page = JsonSerializer.Deserialize<PriceHistoryPage>(bytes, Options) ?? throw Invalid();
        Validate(page, id, range, limit);
        return page;
    }
    private static void CheckDuplicates(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The comparison is ordinal, so "price" and "Price" count as different names.
            foreach (var p in node.EnumerateObject()) { if (!seen.Add(p.Name)) throw Invalid(); CheckDuplicates(p.Value); }
        }
        else if (node.ValueKind == JsonValueKind.Array) foreach (var item in node.EnumerateArray()) CheckDuplicates(item);
    }
    /// <summary>
    /// Non-blank and at most 250 characters.
    /// </summary>
    private static bool Key(string? value) => !string.IsNullOrWhiteSpace(value) && (value?.Length ?? 0) <= 250;
    private static bool OptionalKey(string? value) => value is null || Key(value);
    /// <summary>
    /// Rejects the default value and any non-zero offset.
    /// </summary>
    private static bool Date(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;
    public static void Validate(PriceHistoryPage p, string id, TimeSpan range, int limit)
    {
        // Called only for its throw on an unnamed range.
        RangeName(range);
        // The requested window must span exactly the range. A null AnchorRevision passes, but zero
        // or a negative value fails. HasMore must match whether a cursor is present, the cursor
        // must be 1 to 4096 characters, and a page that has more cannot be empty.
        if (p.SchemaVersion != 1 || !p.HistoricalOnly || p.Channel != "internal" || p.StableItemId != id
            || !Key(p.StandardName) || !Key(p.StableItemId) || !Date(p.RequestedFrom) || !Date(p.RequestedTo) || !Date(p.CheckedAt)
            || p.RequestedTo - p.RequestedFrom != range || p.AnchorRevision is < 0 or 0L || p.SnapshotRetentionDays <= 0
            || p.Points is null || p.Gaps is null || p.RetentionBoundary is null || p.Count != p.Points.Length
            || p.Count < 0 || p.Count > limit || p.Count > 1000 || p.HasMore != (p.NextCursor is not null)
            || p.NextCursor is { Length: > 4096 or 0 } || p.HasMore && p.Count == 0) throw Invalid();
        var boundary = p.RetentionBoundary;
        // The earliest revision and both publish times are all present or all absent. Lifted
        // comparisons against null are false, so with no boundary RetentionTruncated must be
        // false.
        if (boundary.EarliestRetainedRevision is < 0 or 0L || boundary.EarliestRetainedRevision is null != boundary.EarliestRetainedSnapshotPublishedAt is null
            || boundary.EarliestRetainedRevision is null != boundary.LatestRetainedSnapshotPublishedAt is null
            || boundary.EarliestRetainedSnapshotPublishedAt > boundary.LatestRetainedSnapshotPublishedAt
            || p.AnchorRevision < boundary.EarliestRetainedRevision && p.AnchorRevision is not null
            || p.RetentionTruncated != (boundary.EarliestRetainedSnapshotPublishedAt is { } first && p.RequestedFrom < first)) throw Invalid();
        // The observed span lies inside [RequestedFrom, RequestedTo) and is required whenever
        // points exist.
        if (p.ActualFirstObservedAt is null != p.ActualLastObservedAt is null || p.ActualFirstObservedAt < p.RequestedFrom
            || p.ActualLastObservedAt >= p.RequestedTo || p.ActualFirstObservedAt > p.ActualLastObservedAt || p.Points.Length != 0 && p.ActualFirstObservedAt is null) throw Invalid();
        // Starts as null because null >= x is false, so the first point passes and every later
        // point must be strictly later than the previous one.
        DateTimeOffset? previous = null;
        foreach (var point in p.Points)
        {
            // Points need a non-null anchor and a revision no greater than it. A point may not be
            // usable as a current quote. Variant counts cannot exceed raw copies, and the revision
            // must lie within the carried span.
            if (point is null || point.StableItemId != id || !Key(point.StandardName) || point.Revision <= 0 || point.SalePrice <= 0
                || p.AnchorRevision is null || point.Revision > p.AnchorRevision
                || !Key(point.SourceId) || !Key(point.SourceKind) || !Key(point.SnapshotId) || !OptionalKey(point.CollectorBatchId) || !OptionalKey(point.ObservationId)
                || !Date(point.ObservedAt) || !Date(point.ExpiresAt) || !Date(point.PublishedAt) || point.ExpiresAt <= point.ObservedAt || point.ObservedAt < p.RequestedFrom || point.ObservedAt >= p.RequestedTo
                || previous >= point.ObservedAt || point.ObservedAt < p.ActualFirstObservedAt || point.ObservedAt > p.ActualLastObservedAt
                || (point.SnapshotStatus is not ("published" or "superseded")) || point.UsableAsCurrentQuote
                || point.RawSnapshotCopies <= 0 || point.PriceVariantCount <= 0 || point.ObservationVariantCount <= 0 || point.PriceVariantCount > point.RawSnapshotCopies || point.ObservationVariantCount > point.RawSnapshotCopies
                || point.FirstCarriedRevision <= 0 || point.FirstCarriedRevision > point.Revision || point.LastCarriedRevision < point.Revision) throw Invalid();
            previous = point.ObservedAt;
        }
        // At most two gaps, for example one before the first observation and one after the last.
        if (p.Gaps.Length > 2) throw Invalid();
        foreach (var gap in p.Gaps)
        {
            // Each reason fixes both endpoints, and any unknown reason is rejected. With no
            // observations, before_first_observation fails because ToAt cannot equal null.
            if (gap is null || !Date(gap.FromAt) || !Date(gap.ToAt) || gap.FromAt >= gap.ToAt || gap.FromAt < p.RequestedFrom || gap.ToAt > p.RequestedTo
                || (gap.Reason switch { "before_first_observation" => gap.FromAt != p.RequestedFrom || gap.ToAt != p.ActualFirstObservedAt,
                                        "after_last_observation" => gap.FromAt != p.ActualLastObservedAt || gap.ToAt != p.RequestedTo,
                                        "no_observations" => p.ActualFirstObservedAt is not null || gap.FromAt != p.RequestedFrom || gap.ToAt != p.RequestedTo,
                                        _ => true })) throw Invalid();
        }
    }
    private static InvalidDataException Invalid() => new("price_history_contract_invalid");
}
public sealed record PriceHistoryObservation(string StableItemId, decimal SalePrice, DateTimeOffset ObservedAt, long Revision, string SourceId, string? SourceKind = null, string? SnapshotId = null, DateTimeOffset? ExpiresAt = null);
public sealed record PriceHistorySample(PriceHistoryObservation Selected, System.Collections.Immutable.ImmutableArray<PriceHistoryObservation> Provenance)
{
    /// <summary>
    /// Distinct prices of 5, 5 and 6 give {5, 6}, so the result is true, while one repeated price
    /// or no provenance gives false.
    /// </summary>
    public bool HasConflictingPrices => Provenance.Select(p => p.SalePrice).Distinct().Skip(1).Any();
}
