using System;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// The signed license payload.
/// </summary>
public sealed record LicenseCapsulePayload(
	int SchemaVersion,
	string LicenseId,
	string UserId,
	string DeviceId,
	string DevicePublicKeySha256,
	string PackageId,
	string PackageVersion,
	string ModelVersion,
	string[] ArtifactIds,
	string WrappedDekBase64,
	string WrapAlgorithm,
	DateTimeOffset IssuedAt,
	DateTimeOffset NotBefore,
	DateTimeOffset ExpiresAt,
	DateTimeOffset? EntitlementExpiresAt,
	string MinimumClientVersion,
	string SigningKeyId
)
{
}

/// <summary>
/// The license payload in its JSON form.
/// </summary>
internal sealed record LicenseCapsuleUnsigned(
	[property: JsonPropertyName("schema_version")] int SchemaVersion,
	[property: JsonPropertyName("license_id")] string LicenseId,
	[property: JsonPropertyName("user_id")] string UserId,
	[property: JsonPropertyName("device_id")] string DeviceId,
	[property: JsonPropertyName("device_public_key_sha256")]
	string DevicePublicKeySha256,
	[property: JsonPropertyName("package_id")]
	string PackageId,
	[property: JsonPropertyName("package_version")]
	string PackageVersion,
	[property: JsonPropertyName("model_version")]
	string ModelVersion,
	[property: JsonPropertyName("artifact_ids")]
	string[] ArtifactIds,
	[property: JsonPropertyName("wrapped_dek_base64")]
	string WrappedDekBase64,
	[property: JsonPropertyName("wrap_algorithm")]
	string WrapAlgorithm,
	[property: JsonPropertyName("issued_at")]
	string IssuedAt,
	[property: JsonPropertyName("not_before")]
	string NotBefore,
	[property: JsonPropertyName("expires_at")]
	string ExpiresAt,
	[property: JsonPropertyName("entitlement_expires_at")]
	string EntitlementExpiresAt,
	[property: JsonPropertyName("minimum_client_version")]
	string MinimumClientVersion,
	[property: JsonPropertyName("signing_key_id")]
	string SigningKeyId
)
{
}
