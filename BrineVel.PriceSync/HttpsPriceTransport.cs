/*
 * Fetches price data over HTTPS from a single fixed origin, optionally with bearer tokens, and
 * verifies the signed manifests and gzip packages it returns before they become a Snapshot.
 * GetAsync and LoginAsync share one semaphore and the credential store's Acquire scope, so a load,
 * refresh and save of tokens never overlaps another request on the same transport. Every request
 * goes through Send, which rejects redirects and encoded bodies and enforces a byte limit. Callers
 * verify a manifest with VerifyManifest first, because VerifyPackage trusts the size, hash and
 * revision references that call has already checked.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrineVel.Auth;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BrineVel.PriceSync;

public interface ICredentialStore
{
    TokenPair? Load();
    void Save(TokenPair tokens);
    void Clear();
    /// <summary>
    /// The default returns null, which a using statement accepts, so a store that needs no extra
    /// locking can leave this out. The transport holds whatever is returned across each load,
    /// refresh and save sequence.
    /// </summary>
    IDisposable? Acquire() => null;
}

/// <summary>
/// Status is the raw HTTP status, ETag is the header text including its quotes, and Body is at most
/// the limit the caller passed to Send.
/// </summary>
public sealed record PriceHttpResponse(HttpStatusCode Status, string? ETag, byte[] Body);

public sealed class HttpsPriceTransport : IDisposable
{
    public static readonly Uri Origin = new("https://api.price-feed.example");
    private readonly HttpClient _client;
    /// <summary>
    /// Taken by both GetAsync and LoginAsync, so at most one request and token update runs at a
    /// time per instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ICredentialStore? _credentials;

    public PriceAccessMode AccessMode { get; }

    /// <summary>True in Authenticated mode, where requests carry a bearer token from the store.</summary>
    public bool HasIdentity => _credentials is not null;

    public HttpsPriceTransport(ICredentialStore credentials)
        : this(PriceAccessMode.Authenticated, credentials, CreateHandler(PriceAccessMode.Authenticated))
    {
    }

    public HttpsPriceTransport(PriceAccessMode accessMode)
        : this(accessMode, null, CreateHandler(accessMode))
    {
    }

    /// <summary>
    /// Redirects are off so Send can detect them, and automatic decompression is off so the
    /// Content-Encoding check and the byte limit both apply to the bytes actually received. Cookies
    /// are never sent or kept.
    /// </summary>
    private static HttpClientHandler CreateHandler(PriceAccessMode accessMode)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        };
#pragma warning disable CA1416
        if (accessMode is PriceAccessMode.Authenticated)
        {
            handler.CheckCertificateRevocationList = true;
        }
#pragma warning restore CA1416
        return handler;
    }

    public HttpsPriceTransport(ICredentialStore credentials, HttpMessageHandler handler)
        : this(PriceAccessMode.Authenticated, credentials, handler)
    {
    }

    public HttpsPriceTransport(PriceAccessMode accessMode, HttpMessageHandler handler)
        : this(accessMode, null, handler)
    {
    }

    /// <summary>
    /// Authenticated mode requires a store and AnonymousReadOnly forbids one, so HasIdentity and
    /// the token path in GetAsync agree with the mode.
    /// </summary>
    private HttpsPriceTransport(PriceAccessMode accessMode, ICredentialStore? credentials, HttpMessageHandler handler)
    {
        if (accessMode is PriceAccessMode.Authenticated && credentials is null)
        {
            throw new ArgumentNullException(nameof(credentials));
        }
        if (accessMode is PriceAccessMode.AnonymousReadOnly && credentials is not null)
        {
            throw new ArgumentException("Anonymous read-only transport cannot use credentials.", nameof(credentials));
        }
        AccessMode = accessMode;
        _credentials = credentials;
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// The path is resolved against Origin, so "/api/v1/prices" becomes a URI on the origin host.
    /// An absolute URL or a protocol-relative "//host/x" changes the host and is rejected, as is
    /// any port other than 443, user info or a fragment. A query string is allowed.
    /// </summary>
    public static Uri ValidateUri(string path)
    {
        if (!Uri.TryCreate(Origin, path, out var uri) || uri.Scheme != "https" || uri.Host != Origin.Host ||
            uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
        {
            throw new PriceSyncException("https_origin_required");
        }
        return uri;
    }

    /// <summary>
    /// HttpRequestError is checked first; otherwise the inner exception chain is walked, because a
    /// failed TLS handshake can appear only as a nested AuthenticationException.
    /// </summary>
    public static string GetNetworkErrorCode(HttpRequestException error)
    {
        if (error.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return "price_dns_failed";
        }
        if (error.HttpRequestError == HttpRequestError.SecureConnectionError)
        {
            return "price_tls_failed";
        }
        for (var inner = error.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is AuthenticationException)
            {
                return "price_tls_failed";
            }
        }
        return "price_network_failed";
    }

    /// <summary>
    /// Tokens are saved only after Authenticate has validated them, so a failed login leaves the
    /// stored tokens as they were.
    /// </summary>
    public async Task LoginAsync(LoginRequest login, CancellationToken cancellation = default)
    {
        if (AccessMode is not PriceAccessMode.Authenticated)
        {
            throw new PriceSyncException("anonymous_read_only");
        }
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            using (_credentials!.Acquire())
            {
                var tokens = await Authenticate("/api/v1/auth/login", login, cancellation).ConfigureAwait(false);
                _credentials.Save(tokens);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Both login and refresh responses are capped at 64 KiB. The token type must be exactly
    /// lowercase "bearer", the access token non-blank and at most 16384 characters, the refresh
    /// token 32 to 512 characters, and ExpiresIn positive.
    /// </summary>
    private async Task<TokenPair> Authenticate<T>(string path, T body, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ValidateUri(path));
        request.Content = new ByteArrayContent(PriceJson.Write(body));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var response = await Send(request, 65536, cancellation).ConfigureAwait(false);
        CheckStatus(response);
        var tokens = PriceJson.Read<TokenPair>(response.Body);
        PackageVerifier.Require(tokens.TokenType == "bearer" && !string.IsNullOrWhiteSpace(tokens.AccessToken) &&
                                tokens.AccessToken.Length <= 16384 && tokens.RefreshToken is { Length: >= 32 and <= 512 } &&
                                tokens.ExpiresIn > 0, "auth_response_invalid");
        return tokens;
    }

    public async Task<PriceHttpResponse> GetAsync(string path, string? etag, int limit, CancellationToken cancellation)
    {
        // Validated before waiting on the gate, so a bad path fails at once without queuing.
        var uri = ValidateUri(path);
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (AccessMode is PriceAccessMode.AnonymousReadOnly)
            {
                var anonymousResponse = await Get(uri, null, etag, limit, cancellation).ConfigureAwait(false);
                CheckStatus(anonymousResponse);
                return anonymousResponse;
            }
            var credentials = _credentials ?? throw new PriceSyncException("credential_store_missing");
            using (credentials.Acquire())
            {
                // An empty store stops here with login_required, without any network call.
                var tokens = credentials.Load() ?? throw new PriceSyncException("login_required");
                var response = await Get(uri, tokens.AccessToken, etag, limit, cancellation).ConfigureAwait(false);
                // Only one refresh and retry is attempted; a second 401 reaches CheckStatus and
                // throws http_401.
                if (response.Status == HttpStatusCode.Unauthorized)
                {
                    // Cleared before the refresh, so if the refresh throws, the old tokens are
                    // gone and the next call reports login_required.
                    credentials.Clear();
                    tokens = await Authenticate("/api/v1/auth/refresh", new RefreshRequest(tokens.RefreshToken), cancellation).ConfigureAwait(false);
                    credentials.Save(tokens);
                    response = await Get(uri, tokens.AccessToken, etag, limit, cancellation).ConfigureAwait(false);
                }
                CheckStatus(response);
                return response;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// If-None-Match lets the server answer 304 with an empty body. EntityTagHeaderValue needs a
    /// quoted tag, which is the form ETag produces.
    /// </summary>
    private async Task<PriceHttpResponse> Get(Uri uri, string? token, string? etag, int limit, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (etag is not null)
        {
            request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag));
        }
        return await Send(request, limit, cancellation).ConfigureAwait(false);
    }

    private async Task<PriceHttpResponse> Send(HttpRequestMessage request, int limit, CancellationToken cancellation)
    {
        // The linked source adds a 30-second deadline on top of the caller's token, and it also
        // covers reading the body, not only the headers.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        cancellation = deadline.Token;
        // ResponseHeadersRead lets the status, redirect, encoding and declared-length checks run
        // before any body bytes are read.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // A changed request URI or any 3xx other than 304 counts as a redirect and is refused.
        PackageVerifier.Require(response.RequestMessage?.RequestUri == request.RequestUri, "redirect_rejected");
        PackageVerifier.Require((int)response.StatusCode is < 300 or >= 400 ||
                                response.StatusCode == HttpStatusCode.NotModified, "redirect_rejected");
        PackageVerifier.Require(response.Content.Headers.ContentEncoding.Count == 0, "content_encoding_rejected");
        // A declared length over the limit fails early, but the loop below still counts bytes
        // because the header may be absent or wrong.
        PackageVerifier.Require(response.Content.Headers.ContentLength is null || response.Content.Headers.ContentLength <= limit, "body_too_large");
        using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            // With a limit of 65536 and full 8192-byte reads, eight reads fill the limit exactly
            // and any byte in a ninth read fails.
            PackageVerifier.Require(output.Length + read <= limit, "body_too_large");
            output.Write(buffer, 0, read);
        }
        return new PriceHttpResponse(response.StatusCode, response.Headers.ETag?.ToString(), output.ToArray());
    }

    /// <summary>
    /// 200 and 304 pass. A 503 gets its own code, http_503_lkg_retained; any other status becomes
    /// "http_" plus its number, e.g. 404 gives http_404.
    /// </summary>
    private static void CheckStatus(PriceHttpResponse response)
    {
        if (response.Status is HttpStatusCode.OK or HttpStatusCode.NotModified)
        {
            return;
        }
        throw new HttpPriceException(response.Status, response.Status == HttpStatusCode.ServiceUnavailable
            ? "http_503_lkg_retained" : "http_" + (int)response.Status);
    }

    /// <summary>Drops the stored tokens, so the next authenticated request needs a login.</summary>
    public void InvalidateToken() => _credentials?.Clear();

    /// <summary>
    /// HttpClient was built with the handler, so disposing the client also disposes that handler.
    /// </summary>
    public void Dispose() => _client.Dispose();
}

/// <summary>
/// Holds the channel name and trusted Ed25519 public keys by key id, and turns raw manifest and
/// package bytes into checked records.
/// </summary>
public sealed class PackageVerifier
{
    /// <summary>
    /// Limits are 128 KiB for a manifest, 16 MiB for a compressed package and 32 MiB for the
    /// decompressed package JSON.
    /// </summary>
    public const int MaxManifestBytes = 131072;
    public const int MaxGzipBytes = 16777216;
    public const int MaxJsonBytes = 33554432;
    private readonly Dictionary<string, byte[]> _keys;
    private readonly string _channel;

    /// <summary>
    /// Every key needs a non-empty id and exactly 32 bytes, the Ed25519 public key size. The arrays
    /// are copied, so later changes to the caller's dictionary have no effect.
    /// </summary>
    public PackageVerifier(string channel, IReadOnlyDictionary<string, byte[]> trustedKeys)
    {
        Require(System.Text.RegularExpressions.Regex.IsMatch(channel, @"^[a-z0-9_-]{1,40}$"), "channel_invalid");
        Require(trustedKeys.Count > 0 && trustedKeys.All(k => k.Key.Length > 0 && k.Value.Length == 32), "trust_missing");
        _channel = channel;
        _keys = trustedKeys.ToDictionary(k => k.Key, k => k.Value.ToArray(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The typed model drives the state and key checks, but the signature is checked over the
    /// canonical form of the raw "manifest" JSON element, so fields the model does not read are
    /// still covered. Contract and time checks run only after the signature passes.
    /// </summary>
    public Delivery VerifyManifest(byte[] bytes, DateTimeOffset now)
    {
        Require(bytes is { Length: > 0 and <= MaxManifestBytes }, "manifest_size");
        var delivery = PriceJson.Read<Delivery>(bytes);
        Require(delivery.State is "fresh" or "partial" or "stale" && delivery.Notice is not null, "response_invalid");
        var manifest = delivery.Manifest ?? throw new PriceSyncException("manifest_missing");
        var signature = delivery.Signature ?? throw new PriceSyncException("signature_missing");
        Require(signature.Algorithm == "Ed25519" && signature.KeyId is not null && _keys.ContainsKey(signature.KeyId), "signing_key_untrusted");
        using var document = JsonDocument.Parse(bytes);
        // Checked on the raw JSON because an explicit "base_revision": null would still pass the
        // null test in ValidateReference; here the property may not appear at all.
        Require(!document.RootElement.GetProperty("manifest").GetProperty("full").TryGetProperty("base_revision", out _), "full_reference_fields");
        var canonical = Canonical(document.RootElement.GetProperty("manifest"));
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(_keys[signature.KeyId], 0));
        verifier.BlockUpdate(canonical, 0, canonical.Length);
        var signatureBytes = Convert.FromBase64String(signature.SignatureBase64);
        Require(signatureBytes.Length == 64 && verifier.VerifySignature(signatureBytes), "signature_invalid");
        Require(manifest.SchemaVersion == 3 && manifest.ArtifactType == "price_delivery" &&
                manifest.Channel == _channel && Guid.TryParseExact(manifest.VersionId, "D", out var _) &&
                manifest.Revision > 0 && manifest.ItemCount is > 0 and <= 10000, "manifest_contract");
        // GeneratedAt may be at most 5 minutes ahead of now, and LatestExpiresAt at most 24 hours
        // 5 minutes ahead: with now at 12:00 UTC the latest allowed expiry is 12:05 the next day.
        Require(ValidTime(manifest.GeneratedAt, now) && manifest.EarliestExpiresAt > DateTimeOffset.UnixEpoch &&
                manifest.LatestExpiresAt >= manifest.EarliestExpiresAt && manifest.LatestExpiresAt <= now.AddMinutes(5).AddHours(24), "manifest_time");
        ValidateReference(manifest.Full, manifest, "full");
        if (manifest.Delta is not null)
        {
            ValidateReference(manifest.Delta, manifest, "delta");
        }
        return delivery;
    }

    /// <summary>
    /// A quoted lowercase SHA-256 hex of the canonical manifest, so key order or whitespace changes
    /// in the response do not change the tag.
    /// </summary>
    public static string ETag(byte[] response)
    {
        using var document = JsonDocument.Parse(response);
        return "\"" + Hash(Canonical(document.RootElement.GetProperty("manifest"))) + "\"";
    }

    /// <summary>
    /// The gzip bytes must match the manifest reference in both size and SHA-256 before
    /// decompression, and the output is capped at MaxJsonBytes. A delta starts from a copy of the
    /// current items and applies deletes and then upserts. A full package replaces everything but
    /// is still checked against the current items for observation rollback.
    /// </summary>
    public Snapshot VerifyPackage(Delivery delivery, byte[] response, byte[] gzip, bool delta, Snapshot? current, DateTimeOffset now)
    {
        var manifest = delivery.Manifest;
        var reference = delta ? manifest.Delta : manifest.Full;
        if (reference is null)
        {
            throw new PriceSyncException("delta_missing");
        }
        Require(gzip is not null && gzip.Length == reference.SizeBytes && Hash(gzip) == reference.Sha256, "gzip_integrity");
        using var compressed = new MemoryStream(gzip);
        using var gzipStream = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress);
        var json = ReadBounded(gzipStream, MaxJsonBytes);
        Dictionary<string, PriceItem> items;
        if (delta)
        {
            var package = PriceJson.Read<DeltaPackage>(json);
            CheckHeader(package.SchemaVersion, package.PackageType, package.Channel, package.Revision, package.GeneratedAt, manifest, "delta");
            // The base must match both the current snapshot's revision and the manifest reference,
            // e.g. current 7, package base 7 and reference base 7.
            Require(current is not null && current.Manifest.Revision == package.BaseRevision && package.BaseRevision == reference.BaseRevision, "base_missing");
            items = current.Items.ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);
            Require(package.Upserts is not null && package.Deletes is not null && package.Upserts.Length <= 10000 && package.Deletes.Length <= 10000, "delta_items");
            var deleted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in package.Deletes)
            {
                // Each delete needs a valid id, must not repeat and must remove an item that
                // exists.
                Require(ValidId(id) && deleted.Add(id) && items.Remove(id), "delete_invalid");
            }
            foreach (var item in package.Upserts)
            {
                ValidateItem(item, now);
                // The same set that tracked deletes is reused, so an id both deleted and upserted,
                // or upserted twice, fails as item_duplicate.
                Require(deleted.Add(item.StableItemId), "item_duplicate");
                ValidateObservation(item, current.Items);
                items[item.StableItemId] = item;
            }
        }
        else
        {
            var package = PriceJson.Read<FullPackage>(json);
            CheckHeader(package.SchemaVersion, package.PackageType, package.Channel, package.Revision, package.GeneratedAt, manifest, "full");
            Require(package.Items is { Length: <= 10000 }, "full_items");
            items = new Dictionary<string, PriceItem>(StringComparer.Ordinal);
            foreach (var item in package.Items)
            {
                ValidateItem(item, now);
                Require(items.TryAdd(item.StableItemId, item), "item_duplicate");
                if (current is not null)
                {
                    ValidateObservation(item, current.Items);
                }
            }
        }
        // The result must be non-empty and hold exactly the manifest's ItemCount.
        Require(items.Count == manifest.ItemCount && items.Count > 0, "item_count");
        // Items expiring at 10:00 and 14:00 need a manifest EarliestExpiresAt of 10:00 and a
        // LatestExpiresAt of 14:00.
        Require(items.Values.Min(i => i.ExpiresAt) == manifest.EarliestExpiresAt && items.Values.Max(i => i.ExpiresAt) == manifest.LatestExpiresAt, "expiry_summary");
        Require(items.Values.Select(i => i.StandardName).Distinct(StringComparer.Ordinal).Count() == items.Count, "name_duplicate");
        // State is parsed case-insensitively from a value VerifyManifest limited to fresh, partial
        // or stale.
        return new Snapshot(manifest, ETag(response), items.ToImmutableDictionary(StringComparer.Ordinal))
        {
            State = Enum.Parse<Freshness>(delivery.State, ignoreCase: true),
            VerifiedAt = now
        };
    }

    /// <summary>
    /// An item already present must have a strictly later ObservedAt, unless it compares equal to
    /// the previous entry, so an unchanged item may be sent again.
    /// </summary>
    private static void ValidateObservation(PriceItem item, System.Collections.Immutable.ImmutableDictionary<string, PriceItem> current)
    {
        if (current.TryGetValue(item.StableItemId, out var previous))
        {
            Require(item.ObservedAt > previous.ObservedAt || item == previous, "observation_rollback");
        }
    }

    /// <summary>
    /// Prices run from 1 to 9999999999, ExpiresAt must be exactly ObservedAt plus 24 hours, and
    /// only the two listed source id and kind pairs are accepted.
    /// </summary>
    private static void ValidateItem(PriceItem item, DateTimeOffset now)
    {
        Require(item is not null, "item_null");
        Require(ValidId(item.StableItemId) && !string.IsNullOrWhiteSpace(item.StandardName) && item.StandardName.Length <= 200, "item_identity");
        Require(item.SalePrice is >= 1 and <= 9999999999L, "item_price");
        Require(ValidTime(item.ObservedAt, now) && item.ExpiresAt == item.ObservedAt.AddHours(24), "item_time");
        Require((item.SourceId, item.SourceKind) is ("internal-market-screen-v1", "first_party_collector") or
                                                    ("orzice-v3", "third_party_reference"), "item_source");
    }

    /// <summary>
    /// Allows 5 minutes of clock lead, and requires a zero offset so all compared times are UTC.
    /// </summary>
    private static bool ValidTime(DateTimeOffset time, DateTimeOffset now) =>
        time > DateTimeOffset.UnixEpoch && time <= now.AddMinutes(5) && time.Offset == TimeSpan.Zero;

    /// <summary>
    /// "df-tid-42" passes; "df-tid-0" and "df-tid-07" fail because the first digit must be 1 to 9.
    /// </summary>
    private static bool ValidId(string id) => id is { Length: <= 80 } && Regex.IsMatch(id, @"^df-tid-[1-9][0-9]*$");

    /// <summary>
    /// The package's own header must repeat the manifest's channel, revision and generation time,
    /// tying the signed manifest to the package.
    /// </summary>
    private static void CheckHeader(int schema, string? type, string? channel, long revision, DateTimeOffset generated, Manifest m, string expected) =>
        Require(schema == 3 && type == expected && channel == m.Channel && revision == m.Revision && generated == m.GeneratedAt, "package_header");

    /// <summary>
    /// The download URL must equal the path built from VersionId and type. A full reference has no
    /// base, and a delta base lies strictly between 0 and the revision: with revision 10, base 7
    /// passes and base 10 fails.
    /// </summary>
    private static void ValidateReference(PackageReference? r, Manifest m, string type) => Require(r is not null && r.PackageType == type && r.ContentType == "application/gzip" && r.Compression == "gzip" && r.SizeBytes is > 0 and <= MaxGzipBytes && r.Sha256 is { } h && Regex.IsMatch(h, @"^[0-9a-f]{64}$") && r.DownloadUrl == "/api/v1/prices/snapshots/" + m.VersionId + "/packages/v3/" + type && (type == "full" ? r.BaseRevision is null : r.BaseRevision > 0 && r.BaseRevision < m.Revision), "package_reference");

    /// <summary>
    /// This is the synchronous counterpart of Send's loop; on the gzip stream it limits
    /// decompressed output, not the compressed input.
    /// </summary>
    public static byte[] ReadBounded(Stream stream, int maximum)
    {
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            Require(output.Length + read <= maximum, "body_too_large");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Lowercase hex matches the pattern ValidateReference requires, so the ordinal comparison with
    /// Sha256 holds.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    // Sorted keys, no whitespace, relaxed escaping: the one canonical form, which licences and
    // model packages are signed in too.
    public static byte[] Canonical(JsonElement element) => CanonicalJson.Canonicalize(element);

    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler the condition is true after the call, so null
    /// checks made inside Require carry over to later code.
    /// </summary>
    internal static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string code)
    {
        if (!condition)
        {
            throw new PriceSyncException(code);
        }
    }
}

/// <summary>
/// Accepts only ISO-8601 strings ending in Z or +00:00 with at most 7 fractional digits, and
/// rejects any other offset before parsing.
/// </summary>
internal sealed class UtcTimestampConverter : System.Text.Json.Serialization.JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref System.Text.Json.Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (text is null || !Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|\+00:00)$") ||
            !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            throw new JsonException("UTC timestamp required");
        }
        return value;
    }

    /// <summary>
    /// The "O" format writes a zero offset as +00:00, which Read accepts, so written values read
    /// back.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));
}
