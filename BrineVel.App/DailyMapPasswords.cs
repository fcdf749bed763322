/*
 * Holds the current day's map passwords. A snapshot is parsed from a dated JSON document, seeded
 * at construction from an optional cache file, and replaced by RefreshAsync after a fetch. Parse
 * validates both sources the same way, so a snapshot always carries the date it was requested for
 * and at least one entry of 3 to 6 digits.
 */
using System.Net.Http;
using System.Text.Json;

namespace BrineVel.App;

internal sealed record DailyPasswordSnapshot(
    DateOnly Date,
    IReadOnlyDictionary<string, string> Entries)
{
    /// <summary>
    /// Returns null once the snapshot's date differs from today, so a snapshot kept past midnight
    /// yields nothing. The one full map name shown here is looked up under the key "AZ3".
    /// </summary>
    internal string? ForMap(string name, DateOnly today) =>
        Date == today ? Entries.GetValueOrDefault(
            name == "AZ3 核电站" ? "AZ3" : name) : null;
}

// Public data fetched over HTTPS. A failed refresh leaves the previous
// snapshot in place.
internal sealed class DailyMapPasswords
{
    internal const string SourceName = "18183";
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 64 * 1024
    };
    private readonly Func<DateOnly, CancellationToken, Task<string>> fetch;
    private readonly string? cachePath;

    internal DailyPasswordSnapshot? Snapshot { get; private set; }
    /// <summary>
    /// The calendar date at UTC+8. For example, 17:00 UTC on one day is already 01:00 the next day
    /// here, so the expected date changes at 16:00 UTC.
    /// </summary>
    internal static DateOnly Today =>
        DateOnly.FromDateTime(
            DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).DateTime);

    internal DailyMapPasswords(
        Func<DateOnly, CancellationToken, Task<string>>? fetch = null,
        string? cachePath = null)
    {
        this.fetch = fetch ?? ((day, token) => Http.GetStringAsync(
            $"https://db.18183.com/sjzmm/data/daily/{day:yyyy-MM-dd}.json", token));
        this.cachePath = cachePath;
        if (cachePath is not null) {
            try {
                // Parsed against Today, so a cache written on an earlier day fails the date check
                // and is ignored, which leaves Snapshot null.
                Snapshot = Parse(File.ReadAllText(cachePath), Today);
            } catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) {
            }
        }
    }

    internal async Task RefreshAsync(DateOnly day, CancellationToken token)
    {
        var json = await fetch(day, token);
        var snapshot = Parse(json, day);
        // Checked after parsing and before publishing, so a cancelled refresh never replaces the
        // current snapshot, and the cache write below is skipped too.
        token.ThrowIfCancellationRequested();
        Snapshot = snapshot;
        if (cachePath is not null) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                // Stores the raw JSON rather than the snapshot, so the constructor reruns the same
                // validation on it.
                await File.WriteAllTextAsync(cachePath, json, token);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
        }
    }

    internal static DailyPasswordSnapshot Parse(string json, DateOnly expected)
    {
        if (json.Length > 64 * 1024) throw new InvalidDataException("每日密码数据过大。");
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("date", out var date) ||
            date.ValueKind != JsonValueKind.String ||
            !DateOnly.TryParseExact(date.GetString(), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var actual) ||
            actual != expected ||
            !root.TryGetProperty("entries", out var source) ||
            source.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("每日密码日期或格式无效。");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in source.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String) continue;
            var value = property.Value.GetString()!;
            // Keeps only strings of 3 to 6 ASCII digits: "0421" is kept, while "12" and "12a4" are
            // dropped. A repeated name keeps its last value.
            if (value.Length >= 3 && value.Length <= 6 && value.All(c => c is >= '0' and <= '9'))
                values[property.Name] = value;
        }
        if (values.Count == 0) throw new InvalidDataException("今日密码尚未更新。");
        return new(actual, values);
    }
}
