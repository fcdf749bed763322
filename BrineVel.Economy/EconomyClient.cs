/*
 * Fetches the economy catalog, price history and loadout snapshots over authenticated HTTPS and
 * deserializes them with EconomyJson. Each request goes through
 * IObservationAuthentication.ExecuteAsync, which supplies the bearer token and its cancellation
 * token. The response body is streamed into a capped buffer before it is parsed. Loadout responses
 * are also checked against the requested level and size and value limits.
 */
using System.Net;
using System.Net.Http.Headers;
using BrineVel.ClientObservability;

namespace BrineVel.Economy;

public sealed class EconomyClient : IEconomySource {
    readonly HttpClient _http;
    readonly IObservationAuthentication _auth;
    readonly Uri _origin;
    public EconomySourceMode Mode => EconomySourceMode.AuthenticatedHttp;
    public EconomyClient(HttpClient http, IObservationAuthentication authentication, Uri? authenticatedServiceOrigin = null) {
        var expectedOrigin = authenticatedServiceOrigin ?? new Uri("https://api.service.example/");
        // The HttpClient's base address must be an HTTPS root with no user info, query or
        // fragment, and it must equal the expected origin; otherwise construction fails.
        if (http.BaseAddress is not { } baseAddress || baseAddress.Scheme != Uri.UriSchemeHttps || baseAddress.AbsolutePath != "/"
            || baseAddress.UserInfo.Length != 0 || baseAddress.Query.Length != 0 || baseAddress.Fragment.Length != 0 || baseAddress != expectedOrigin)
            throw new ArgumentException("economy_origin_not_approved");
        _http = http; _auth = authentication; _origin = expectedOrigin;
    }
    public Task<EconomyCatalog> CatalogAsync(string account, CancellationToken cancellation)
        => GetAsync<EconomyCatalog>(account, "/api/v1/economy/catalog", cancellation);
    public Task<HistoricalBatch> HistoryAsync(string account, string? batchId, CancellationToken cancellation)
        => GetAsync<HistoricalBatch>(account, "/api/v1/economy/history" + (batchId is null ? "" : "?batch_id=" + Uri.EscapeDataString(batchId)), cancellation);
    public async Task<LoadoutSnapshot> LoadoutsAsync(string account, int lv, CancellationToken cancellation) {
        // The level is rejected before any request unless ReadinessTiers.Thresholds has it as a
        // key.
        if (!ReadinessTiers.Thresholds.ContainsKey(lv)) throw new ArgumentOutOfRangeException(nameof(lv));
        var result = await GetAsync<LoadoutSnapshot>(account, $"/api/v1/economy/loadouts?lv={lv}", cancellation).ConfigureAwait(false);
        ValidateLoadouts(result, lv);
        return result;
    }
    public static void ValidateLoadouts(LoadoutSnapshot result, int lv) {
        // Rejects an unknown schema or cache state, and a mismatched level. It also rejects an
        // UpstreamAt more than five minutes after FetchedAt, oversized collections, blank ids,
        // negative costs or prices, and unknown acquisition kinds.
        if (result.SchemaVersion != 1 || result.Lv != lv || string.IsNullOrWhiteSpace(result.BatchId) || result.CacheState is not ("fresh" or "stale" or "unavailable")
            || result.UpstreamAt - result.FetchedAt > TimeSpan.FromMinutes(5) || result.Groups.Length > 100 || result.Groups.Any(g => string.IsNullOrWhiteSpace(g.Name)
            || g.Candidates.Length > 1000 || g.Candidates.Any(c => string.IsNullOrWhiteSpace(c.Id) || c.TotalCost < 0 || c.TotalReadiness < 0
            || c.Items.Length == 0 || c.Items.Length > 100 || c.Items.Any(i => string.IsNullOrWhiteSpace(i.Id) || i.Quantity <= 0 || i.Price < 0
            || i.Acquisition is not ("market" or "exchange" or "unknown") || i.AcquisitionNote?.Length > 8192))))
            throw new InvalidDataException("economy_loadouts_invalid");
        if (result.Groups.GroupBy(g => g.Name, StringComparer.Ordinal).Any(g => g.Count() > 1)) throw new InvalidDataException("economy_loadouts_duplicate_group");
    }
    Task<T> GetAsync<T>(string account, string path, CancellationToken cancellation) => _auth.ExecuteAsync(account, async (token, tokenCancellation) => {
        // Paths start with "/", so they resolve against the origin root.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, tokenCancellation).ConfigureAwait(false);
        // A 401 is raised as ObservationUnauthorizedException; other failures go through
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new ObservationUnauthorizedException();
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(tokenCancellation).ConfigureAwait(false);
        using var buffer = new MemoryStream(); var chunk = new byte[8192];
        while (true) {
            var read = await stream.ReadAsync(chunk, tokenCancellation).ConfigureAwait(false); if (read == 0) break;
            // The size is checked before writing, so the buffer never exceeds 32 MiB.
            if (buffer.Length + read > 32L*1024*1024) throw new InvalidDataException("economy_response_too_large");
            buffer.Write(chunk, 0, read);
        }
        return EconomyJson.Read<T>(buffer.ToArray());
    }, cancellation);
}
