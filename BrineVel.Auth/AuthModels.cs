using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Request to refresh an access token using a refresh token.
/// </summary>
public sealed record RefreshRequest(
    [property: JsonPropertyName("refresh_token")] string RefreshToken);

/// <summary>
/// Request to invalidate/log out a session.
/// </summary>
public sealed record LogoutRequest(
    [property: JsonPropertyName("refresh_token")] string RefreshToken);

/// <summary>
/// Request for device key registration.
/// </summary>
public sealed record DeviceKeyRegistrationRequest(
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("public_key_spki_base64")] string PublicKeySpkiBase64);

/// <summary>
/// Request asking for a license to download the model package.
/// </summary>
public sealed record ModelLicenseRequest(
    [property: JsonPropertyName("client_version")] string ClientVersion);

/// <summary>
/// Response confirming that the device key was accepted.
/// </summary>
public sealed record DeviceKeyRegistrationResponse(
    string DeviceId,
    DateTimeOffset RegisteredAt,
    string PublicKeySha256);

/// <summary>
/// Response containing model package metadata.
/// </summary>
public sealed record ModelPackageDescriptor(
    [property: JsonPropertyName("channel"), JsonRequired] string Channel,
    [property: JsonPropertyName("package_id"), JsonRequired] string PackageId,
    [property: JsonPropertyName("package_version"), JsonRequired] string PackageVersion,
    [property: JsonPropertyName("model_version"), JsonRequired] string ModelVersion,
    [property: JsonPropertyName("artifact_ids"), JsonRequired] string[] ArtifactIds,
    [property: JsonPropertyName("minimum_client_version"), JsonRequired] string MinimumClientVersion,
    [property: JsonPropertyName("object_size_bytes"), JsonRequired] long SizeBytes,
    [property: JsonPropertyName("object_sha256"), JsonRequired] string Sha256);

/// <summary>
/// Request to issue a download ticket for a specific package.
/// </summary>
public sealed record ModelPackageDownloadTicketRequest(
    [property: JsonPropertyName("client_version")] string ClientVersion);

/// <summary>
/// Ticket for downloading the model package.
///
/// This object only contains metadata and a download URL, not the package binary itself.
/// </summary>
public sealed record ModelPackageDownloadTicket(
    [property: JsonPropertyName("package_id"), JsonRequired] string PackageId,
    [property: JsonPropertyName("object_size_bytes"), JsonRequired] long SizeBytes,
    [property: JsonPropertyName("object_sha256"), JsonRequired] string Sha256,
    [property: JsonPropertyName("download_url"), JsonRequired] string DownloadUrl,
    [property: JsonPropertyName("expires_at"), JsonRequired] DateTimeOffset ExpiresAt);
