using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Wire shapes of the account service. Strict JSON refuses unknown keys, so every name the
/// service sends is declared here.
/// </summary>
internal sealed record BackendTokenPair(
    [property: JsonPropertyName("access_token"), JsonRequired] string AccessToken,
    [property: JsonPropertyName("refresh_token"), JsonRequired] string RefreshToken,
    [property: JsonPropertyName("token_type"), JsonRequired] string TokenType,
    [property: JsonPropertyName("expires_in"), JsonRequired] long ExpiresIn);

internal sealed record BackendUserSummary(
    [property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("login_name"), JsonRequired] string LoginName,
    [property: JsonPropertyName("status"), JsonRequired] string Status,
    [property: JsonPropertyName("device_limit"), JsonRequired] int DeviceLimit);

internal sealed record BackendDeviceSummary(
    [property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("display_name")] string? DisplayName,
    [property: JsonPropertyName("status"), JsonRequired] string Status,
    [property: JsonPropertyName("first_seen_at"), JsonRequired] DateTimeOffset FirstSeenAt,
    [property: JsonPropertyName("last_seen_at"), JsonRequired] DateTimeOffset LastSeenAt,
    [property: JsonPropertyName("public_key_registered_at")] DateTimeOffset? PublicKeyRegisteredAt);

internal sealed record BackendEntitlementSummary(
    [property: JsonPropertyName("feature"), JsonRequired] string Feature,
    [property: JsonPropertyName("channel"), JsonRequired] string Channel,
    [property: JsonPropertyName("status"), JsonRequired] string Status,
    [property: JsonPropertyName("valid_from"), JsonRequired] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil);

internal sealed record BackendMeResponse(
    [property: JsonPropertyName("user"), JsonRequired] BackendUserSummary User,
    [property: JsonPropertyName("device"), JsonRequired] BackendDeviceSummary Device,
    [property: JsonPropertyName("scopes"), JsonRequired] string[] Scopes,
    [property: JsonPropertyName("entitlements"), JsonRequired] BackendEntitlementSummary[] Entitlements);

internal sealed record BackendDeviceKeyResponse(
    [property: JsonPropertyName("device"), JsonRequired] BackendDeviceSummary Device,
    [property: JsonPropertyName("public_key_sha256"), JsonRequired] string PublicKeySha256);

/// <summary>Error body {"error":{"code","message","request_id"}}; the same shape season progress reads.</summary>
internal sealed record ApiErrorEnvelope(
    [property: JsonPropertyName("error"), JsonRequired] SeasonProgressError Error);
