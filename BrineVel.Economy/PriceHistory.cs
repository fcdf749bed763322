/*
 * Fetches an item's price history from a paged HTTP endpoint and joins the pages into one checked
 * series. Construction fixes the allowed base address: signed-in clients get a single production
 * origin, and the development factory gets loopback or private IPv4 addresses. ReadAsync limits
 * concurrency and, when authentication is present, runs ReadAllAsync through it with a bearer
 * token. ReadAllAsync follows cursors page by page and caps response sizes. It rejects any page
 * whose window or retention metadata differs from the first page, or whose points overlap or
 * repeat, and then builds a PriceHistorySeries from the joined points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrineVel.ClientObservability;

namespace BrineVel.Economy;

public sealed record PriceHistoryRetention(
    long? EarliestRetainedRevision,
    DateTimeOffset? EarliestRetainedSnapshotPublishedAt,
    DateTimeOffset? LatestRetainedSnapshotPublishedAt
);

public sealed record PriceHistoryGap(DateTimeOffset FromAt, DateTimeOffset ToAt, string Reason);

public sealed class PriceHistoryClient : IItemPriceHistorySource
{
    private readonly HttpClient _http;
    private readonly IObservationAuthentication? _authentication;
    private readonly Uri _base;
    private readonly int _pageSize;
    /// <summary>
    /// Allows at most two concurrent reads per client instance; ReadAsync takes a slot before any
    /// request and releases it in finally, even when a read fails or is cancelled.
    /// </summary>
    private readonly SemaphoreSlim _reads = new(2, 2);

    /// <summary>
    /// The label depends only on whether authentication was supplied, and only the development
    /// factory passes null.
    /// </summary>
    public string SourceLabel => _authentication is null
        ? "历史 · Mac 只读联调 · 非线上接口"
        : "历史 · 正式服务器";

    public PriceHistoryClient(HttpClient http, IObservationAuthentication authentication, int pageSize = 500)
        : this(http, authentication, pageSize, false) { }

    public static PriceHistoryClient CreateReadOnlyDevelopment(HttpClient http, int pageSize = 500)
        => new(http, null, pageSize, true);

    private PriceHistoryClient(
        HttpClient http,
        IObservationAuthentication? authentication,
        int pageSize,
        bool development
    )
    {
        // Page sizes from 1 to 1000 are accepted; the value is sent as the limit parameter and
        // also passed to PriceHistoryWire.Read with each page.
        if (pageSize is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(pageSize));
        var origin = http.BaseAddress;
        // The base address must end in a slash so relative paths append to it rather than replace
        // its last segment. Signed-in clients accept only the account server's production origin
        // (the one the app hands the economy client); development clients accept only private
        // addresses.
        if (origin is null || origin.UserInfo.Length != 0 || origin.Query.Length != 0
            || origin.Fragment.Length != 0 || !origin.AbsolutePath.EndsWith('/')
            || (development ? !PrivateDevelopmentOrigin(origin)
                : origin != new Uri("https://api.coach-service.example/")))
            throw new ArgumentException("price_history_origin_not_approved");
        (_http, _authentication) = (http, authentication);
        (_base, _pageSize) = (origin, pageSize);
    }

    private static bool PrivateDevelopmentOrigin(Uri origin)
    {
        if (origin.Scheme is not ("http" or "https")) return false;
        if (origin.IsLoopback) return true;
        if (!IPAddress.TryParse(origin.Host, out var address)
            || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

    public async Task<PriceHistoryRead> ReadAsync(
        string account, string stableItemId, TimeSpan range, DateTimeOffset? endAt, CancellationToken cancellation
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        ArgumentException.ThrowIfNullOrWhiteSpace(stableItemId);
        if (stableItemId.Length > 250) throw new ArgumentOutOfRangeException(nameof(stableItemId));
        // The result is discarded; the call runs before the semaphore wait, so anything it throws
        // surfaces without taking a read slot.
        PriceHistoryWire.RangeName(range);
        await _reads.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return _authentication is null
                ? await ReadAllAsync(stableItemId, range, endAt, null, cancellation).ConfigureAwait(false)
                : await _authentication.ExecuteAsync(
                account, (token, ct) => ReadAllAsync(stableItemId, range, endAt, token, ct), cancellation
            ).ConfigureAwait(false);
        }
        finally
        {
            _reads.Release();
        }
    }

    private async Task<PriceHistoryRead> ReadAllAsync(
        string id, TimeSpan range, DateTimeOffset? endAt, string? token, CancellationToken cancellation
    )
    {
        PriceHistoryPage? first = null;
        string? cursor = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var all = new List<PriceHistoryPoint>();
        long totalBytes = 0;
        // Stops after 100 pages and falls through to the too-many-pages error, so the loop ends
        // even when the server never reports that no pages remain.
        for (var page = 0; page < 100; page++)
        {
            cancellation.ThrowIfCancellationRequested();
            var path = "api/v1/channels/internal/prices/history?stable_item_id=" + Uri.EscapeDataString(id)
                + "&range=" + PriceHistoryWire.RangeName(range) + "&limit=" + _pageSize;
            // After the first page, endAt is overwritten with the server's RequestedTo, so every
            // later page asks for the same fixed window end.
            if (endAt is { } at) path += "&end_at=" + Uri.EscapeDataString(PriceHistoryWire.Timestamp(at));
            if (cursor is not null) path += "&cursor=" + Uri.EscapeDataString(cursor);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, path));
            if (token is not null) request.Headers.Authorization = new("Bearer", token);
            PriceHistoryPage result;
            using (var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation
            ).ConfigureAwait(false))
            {
                // A 401 becomes ObservationUnauthorizedException only for signed-in clients,
                // giving the authentication wrapper a distinct type to handle; in development it
                // reaches EnsureSuccessStatusCode like any other failure.
                if (response.StatusCode == HttpStatusCode.Unauthorized && _authentication is not null)
                    throw new ObservationUnauthorizedException();
                response.EnsureSuccessStatusCode();
                // A declared length above 2 MiB (2,097,152 bytes) is refused before reading, but
                // the header may be absent, so the loop below enforces the same per-page limit as
                // bytes arrive.
                if (response.Content.Headers.ContentLength is > (1024 * 1024 * 2))
                    throw new InvalidDataException("price_history_response_too_large");
                await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                var chunk = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(chunk, cancellation).ConfigureAwait(false)) > 0)
                {
                    totalBytes += read;
                    // Two limits apply: 2 MiB for the page being buffered, and 32 MiB summed over
                    // all pages of this read, because totalBytes is never reset between pages.
                    if (buffer.Length + read > 1024 * 1024 * 2 || totalBytes > 1024 * 1024 * 32)
                        throw new InvalidDataException("price_history_response_too_large");
                    buffer.Write(chunk, 0, read);
                }
                result = PriceHistoryWire.Read(buffer.ToArray(), id, range, _pageSize);
            }
            if (first is null)
            {
                first = result;
                // The requested end is formatted to the wire timestamp and parsed back before
                // comparing, so precision lost in formatting does not count as a change in the
                // window.
                if (endAt is { } requested
                    && result.RequestedTo != DateTimeOffset.Parse(PriceHistoryWire.Timestamp(requested)))
                    throw new InvalidDataException("price_history_window_changed");
                endAt = result.RequestedTo;
            }
            else if (result.RequestedFrom != first.RequestedFrom
                || result.RequestedTo != first.RequestedTo
                || result.AnchorRevision != first.AnchorRevision
                || result.RetentionBoundary.EarliestRetainedRevision
                    != first.RetentionBoundary.EarliestRetainedRevision
                || result.RetentionBoundary.EarliestRetainedSnapshotPublishedAt
                    != first.RetentionBoundary.EarliestRetainedSnapshotPublishedAt
                || result.ActualFirstObservedAt != first.ActualFirstObservedAt
                || result.ActualLastObservedAt != first.ActualLastObservedAt
                || result.RetentionTruncated != first.RetentionTruncated
                || result.SnapshotRetentionDays != first.SnapshotRetentionDays
                || result.StandardName != first.StandardName
                || !result.Gaps.SequenceEqual(first.Gaps))
                throw new InvalidDataException("price_history_pagination_changed");
            // Points must keep strictly increasing across page boundaries; a first point at or
            // before the last point already collected counts as overlap.
            if (all.Count > 0 && result.Points.Length > 0 && result.Points[0].ObservedAt <= all[^1].ObservedAt)
                throw new InvalidDataException("price_history_pagination_overlap");
            all.AddRange(result.Points);
            if (all.Count > PriceHistorySeries.MaximumObservations) throw new InvalidDataException("price_history_too_many_observations");
            if (!result.HasMore)
            {
                // On the last page, the joined points must match the bounds the server reported.
                // No points means both bounds must be null; otherwise the first and last
                // observation times must equal ActualFirstObservedAt and ActualLastObservedAt.
                if (all.Count == 0
                    ? first.ActualFirstObservedAt is not null || first.ActualLastObservedAt is not null
                    : first.ActualFirstObservedAt != all[0].ObservedAt
                    || first.ActualLastObservedAt != all[^1].ObservedAt)
                    throw new InvalidDataException("price_history_incomplete_window");
                var points = all.ToArray();
                // The series is built with the window end from the first page, and each wire point
                // is copied field by field into a PriceHistoryObservation.
                return new(first, points, PriceHistorySeries.Create(
                    id, first.RequestedTo, range, points.Select(p => new PriceHistoryObservation(
                        p.StableItemId, p.SalePrice, p.ObservedAt, p.Revision,
                        p.SourceId, p.SourceKind, p.SnapshotId, p.ExpiresAt))
                ));
            }
            cursor = result.NextCursor;
            // Each cursor may be seen only once per read, so a server that sends an earlier cursor
            // again fails here and does not loop until the page limit.
            if (!seen.Add(cursor)) throw new InvalidDataException("price_history_cursor_repeated");
        }
        throw new InvalidDataException("price_history_too_many_pages");
    }
}
