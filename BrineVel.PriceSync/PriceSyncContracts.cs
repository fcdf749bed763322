using System.Collections.Immutable;
using System.Net;
using System.Text.Json;

namespace BrineVel.PriceSync;

/// <summary>
/// A verified price table. State is the delivery's state, VerifiedAt the time the package chain
/// was last verified, and IsAuthenticated whether it was fetched with a bearer identity (kept in
/// the cache beside each package).
/// </summary>
public sealed record Snapshot(Manifest Manifest, string ETag, ImmutableDictionary<string, PriceItem> Items)
{
    public Freshness State { get; init; }
    public bool IsAuthenticated { get; init; }
    public DateTimeOffset VerifiedAt { get; init; }
}

public sealed record FullPackage(
    int SchemaVersion,
    string PackageType,
    string Channel,
    long Revision,
    DateTimeOffset GeneratedAt,
    PriceItem[] Items);

public sealed record DeltaPackage(
    int SchemaVersion,
    string PackageType,
    string Channel,
    long Revision,
    DateTimeOffset GeneratedAt,
    long BaseRevision,
    PriceItem[] Upserts,
    string[] Deletes);

/// <summary>Tokens returned by /api/v1/auth/login and /refresh (BrineVel.Auth's BackendTokenPair has the same shape).</summary>
public sealed record TokenPair(string TokenType, string AccessToken, string RefreshToken, long ExpiresIn);

/// <summary>
/// The message is the short failure code shown in SyncStatus.Error.
/// </summary>
public class PriceSyncException(string code) : Exception(code);

/// <summary>
/// A non-success HTTP status from the price origin; PriceSyncService reacts to 403 by dropping the token.
/// </summary>
public sealed class HttpPriceException(HttpStatusCode statusCode, string code) : PriceSyncException(code)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

public static class PriceSyncClient
{
    /// <summary>Envelope version sent with the manifest request; matches manifest schema_version 3.</summary>
    public const int SupportedEnvelope = 3;
    /// <summary>A delta is asked for only when the cache is at most this many revisions behind.</summary>
    public const long MaxDeltaGap = 32;
}

/// <summary>
/// snake_case JSON for deliveries, packages, the cache bundle and tokens; timestamps must be UTC.
/// </summary>
public static class PriceJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new UtcTimestampConverter() }
    };

    public static T Read<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new JsonException("null document");

    public static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}
