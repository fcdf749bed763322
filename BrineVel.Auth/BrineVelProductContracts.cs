/*
 * Defines immutable records for login, registration, profile, device and entitlement data
 * exchanged as JSON, with each property mapped to a snake_case field name through System.Text.Json
 * attributes. ProductProfile nests arrays of ProductEntitlement and ProductDevice, so one profile
 * document deserializes into the whole graph.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

public sealed record ProductEntitlement(
    [property: JsonPropertyName("feature")] string Feature,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("valid_from")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil)
{
    /// <summary>
    /// Four-argument form for callers without a channel: it sets Channel to "internal" and passes
    /// the rest through, so new ProductEntitlement("x", "active", from, null) has Channel
    /// "internal".
    /// </summary>
    public ProductEntitlement(
        string feature,
        string status,
        DateTimeOffset validFrom,
        DateTimeOffset? validUntil)
        : this(feature, "internal", status, validFrom, validUntil)
    {
    }
}

public sealed record ProductDevice(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("is_current")] bool IsCurrent,
    [property: JsonPropertyName("last_seen_at")] DateTimeOffset? LastSeenAt);

/// <summary>
/// DeviceCount and DeviceLimit are taken as sent and nothing compares them; if the JSON omits an
/// array, that property is null.
/// </summary>
public sealed record ProductProfile(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("current_device_id")] string CurrentDeviceId,
    [property: JsonPropertyName("device_limit")] int DeviceLimit,
    [property: JsonPropertyName("device_count")] int DeviceCount,
    [property: JsonPropertyName("entitlements")] ProductEntitlement[] Entitlements,
    [property: JsonPropertyName("devices")] ProductDevice[] Devices);

/// <summary>
/// DeviceName defaults to null, and with default serializer options it is still written as
/// "device_name": null.
/// </summary>
public sealed record LoginRequest(
    [property: JsonPropertyName("login_name")] string LoginName,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("device_name")] string? DeviceName = null);

public sealed record RegisterRequest(
    [property: JsonPropertyName("login_name")] string LoginName,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("agreement_version")] string AgreementVersion);

/// <summary>
/// JsonRequired makes deserialization throw a JsonException when the payload lacks a "status"
/// property; an explicit null value still passes.
/// </summary>
public sealed record RegistrationResponse(
    [property: JsonPropertyName("status")]
    [property: JsonRequired]
    string Status);
