/*
 * Defines the JSON shape of a signed license capsule, which binds a license to a user, a device
 * key hash, a package and model version and a set of artifacts, and carries a wrapped data key,
 * validity times and a signature envelope. ToUnsigned produces the same fields without the
 * signature.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Every property is JsonRequired, so System.Text.Json deserialization throws when any snake_case
/// key is absent. Timestamps and versions stay as strings and are not parsed here.
/// </summary>
public sealed record SignedLicenseCapsule(
    [property: JsonPropertyName("schema_version"), JsonRequired] int SchemaVersion,
    [property: JsonPropertyName("license_id"), JsonRequired] string LicenseId,
    [property: JsonPropertyName("user_id"), JsonRequired] string UserId,
    [property: JsonPropertyName("device_id"), JsonRequired] string DeviceId,
    [property: JsonPropertyName("device_public_key_sha256"), JsonRequired] string DevicePublicKeySha256,
    [property: JsonPropertyName("package_id"), JsonRequired] string PackageId,
    [property: JsonPropertyName("package_version"), JsonRequired] string PackageVersion,
    [property: JsonPropertyName("model_version"), JsonRequired] string ModelVersion,
    [property: JsonPropertyName("artifact_ids"), JsonRequired] string[] ArtifactIds,
    [property: JsonPropertyName("wrapped_dek_base64"), JsonRequired] string WrappedDekBase64,
    [property: JsonPropertyName("wrap_algorithm"), JsonRequired] string WrapAlgorithm,
    [property: JsonPropertyName("issued_at"), JsonRequired] string IssuedAt,
    [property: JsonPropertyName("not_before"), JsonRequired] string NotBefore,
    [property: JsonPropertyName("expires_at"), JsonRequired] string ExpiresAt,
    [property: JsonPropertyName("entitlement_expires_at"), JsonRequired] string EntitlementExpiresAt,
    [property: JsonPropertyName("minimum_client_version"), JsonRequired] string MinimumClientVersion,
    [property: JsonPropertyName("signing_key_id"), JsonRequired] string SigningKeyId,
    [property: JsonPropertyName("signature"), JsonRequired] LicenseSignatureEnvelope Signature)
{
    // Arguments are positional, so their order must match the LicenseCapsuleUnsigned constructor;
    // most are strings, so a reordering would silently swap values. ArtifactIds passes the same
    // array reference.
    internal LicenseCapsuleUnsigned ToUnsigned() => new(
        SchemaVersion,
        LicenseId,
        UserId,
        DeviceId,
        DevicePublicKeySha256,
        PackageId,
        PackageVersion,
        ModelVersion,
        ArtifactIds,
        WrappedDekBase64,
        WrapAlgorithm,
        IssuedAt,
        NotBefore,
        ExpiresAt,
        EntitlementExpiresAt,
        MinimumClientVersion,
        SigningKeyId);
}
