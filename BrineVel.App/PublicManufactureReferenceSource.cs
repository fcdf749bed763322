/*
 * Fetches a public crafting page for each of two fixed outputs at the same time and extracts the
 * output's current price from JSON embedded after an "initialRecipes:" marker. The price becomes a
 * quote valid for two hours from its observed time. A failure for one output only drops that
 * output, so the result holds zero, one or two quotes. Cancellation through the caller's token
 * still propagates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrineVel.Economy;

namespace BrineVel.App;

internal sealed class PublicManufactureReferenceSource
{
    /// <summary>
    /// ParseCore accepts only these exact (id, name, category) triples.
    /// </summary>
    private static readonly (string Id, string Name, string Category)[] Outputs = new[]
    {
        ("13560000002", "HVK旋风强化导气", "acc"),
        ("11080004005", "穿山甲通用战术包", "protect"),
    };
    private readonly HttpClient http; private readonly Func<DateTimeOffset>? clock;
    /// <summary>
    /// The 512 KiB cap is applied to the declared Content-Length, to the bytes read while
    /// streaming, and again in ParseCore.
    /// </summary>
    private const int MaximumBytes = 512 * 1024;
    public PublicManufactureReferenceSource(HttpClient http, Func<DateTimeOffset>? clock = null) { this.http = http; this.clock = clock; }
    /// <summary>
    /// WhenAll keeps the order of Outputs. Failed outputs yield null, which OfType removes.
    /// </summary>
    internal async Task<ManufactureReferenceQuote[]> ReadAsync(CancellationToken cancellation) =>
        (await Task.WhenAll(Outputs.Select(async item =>
        {
            var url = new Uri("https://www.yunmaku.com/crafting.php?q=" + Uri.EscapeDataString(item.Name));
            try {
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                // A missing Content-Length compares as false here, so such responses fall through
                // to the streaming cap.
                if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > MaximumBytes) return null;
                using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                using var buffer = new MemoryStream(); var block = new byte[8192]; int read;
                while ((read = await stream.ReadAsync(block, cancellation).ConfigureAwait(false)) > 0) {
                    // The cap is checked before each write. For example, 520000 buffered plus an
                    // 8192-byte block exceeds 524288, so the quote is abandoned.
                    if (buffer.Length + read > MaximumBytes) return null; buffer.Write(block, 0, read); }
                return Parse(buffer.ToArray(), item.Id, item.Name, item.Category, url.AbsoluteUri, clock?.Invoke() ?? DateTimeOffset.UtcNow);
            } catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or InvalidDataException
                || exception is OperationCanceledException && !cancellation.IsCancellationRequested) { Trace.TraceWarning("Manufacture reference unavailable: {0}", exception.GetType().Name); return null; }
        })).ConfigureAwait(false))!.OfType<ManufactureReferenceQuote>().ToArray();
    /// <summary>
    /// A missing property or a value of the wrong JSON kind makes GetProperty or GetString throw.
    /// Those exceptions become null here instead of failing the batch.
    /// </summary>
    internal static ManufactureReferenceQuote? Parse(byte[] html, string id, string name, string category, string url, DateTimeOffset now)
    {
        try { return ParseCore(html, id, name, category, url, now); }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException) { return null; }
    }
    private static ManufactureReferenceQuote? ParseCore(byte[] html, string id, string name, string category, string url, DateTimeOffset now)
    {
        if (html.Length > MaximumBytes || !Outputs.Contains((id, name, category))) return null;
        var text = Encoding.UTF8.GetString(html); var marker = text.IndexOf("initialRecipes:", StringComparison.Ordinal);
        if (marker < 0) return null;
        // JsonDocument.ParseValue consumes only the first JSON value after the marker, so the page
        // text that follows is not parsed.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text[(marker + "initialRecipes:".Length)..].TrimStart()));
        using var document = JsonDocument.ParseValue(ref reader);
        if (document.RootElement.ValueKind != JsonValueKind.Array) return null;
        // Exactly one recipe output must carry the requested objectId. None or several give null.
        var output = document.RootElement.EnumerateArray().Select(r => r.GetProperty("output")).Where(o => o.GetProperty("objectId").GetString() == id).ToArray();
        // The name and category must match, the grade must be 4, the price must be a whole number
        // in (0, 10_000_000_000], and lastUpdate must parse as "yyyy-MM-dd HH:mm".
        if (output.Length != 1 || output[0].GetProperty("name").GetString() != name || !output[0].GetProperty("grade").TryGetInt32(out var grade) || grade != 4
            || output[0].GetProperty("category").GetString() != category || !output[0].GetProperty("currentPrice").TryGetDecimal(out var price)
            || price <= 0 || price > 10_000_000_000m || Decimal.Truncate(price) != price
            || !DateTime.TryParseExact(output[0].GetProperty("lastUpdate").GetString(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var observed)) return null;
        // The page time is read as UTC+8. For example, 14:30 there becomes 06:30 UTC.
        var utc = new DateTimeOffset(DateTime.SpecifyKind(observed, DateTimeKind.Unspecified), TimeSpan.FromHours(8)).ToUniversalTime();
        // The quote is kept only if its time is at most 5 minutes ahead of now and less than 2
        // hours old. With now at 08:00 UTC, an observation at 06:00 is rejected and one at 06:01
        // is kept.
        if (utc > now.AddMinutes(5) || utc.AddHours(2) <= now) return null;
        // The prefixed id matches the "yunmaku-object:" form that PublicManufactureCatalog
        // requires for every item id.
        return new ManufactureReferenceQuote("yunmaku-object:" + id, name, 4, "件", price, utc, utc.AddHours(2), url);
    }
}
