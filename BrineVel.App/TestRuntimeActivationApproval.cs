/*
 * Defines the JSON shape of a test-runtime activation approval, which names a package and model
 * version, an object's size and SHA-256, artifact ids and the package and license signing keys,
 * plus a smaller record carrying only the five signing-key values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.App;

/// <summary>
/// JsonRequired makes System.Text.Json throw a JsonException when any of these snake_case keys is
/// absent, so a partial approval does not deserialize.
/// </summary>
internal sealed record TestRuntimeActivationApproval(
    [property: JsonPropertyName("backend_commit"), JsonRequired] string BackendCommit,
    [property: JsonPropertyName("staging_origin"), JsonRequired] string StagingOrigin,
    [property: JsonPropertyName("package_id"), JsonRequired] string PackageId,
    [property: JsonPropertyName("package_version"), JsonRequired] string PackageVersion,
    [property: JsonPropertyName("model_version"), JsonRequired] string ModelVersion,
    [property: JsonPropertyName("object_size_bytes"), JsonRequired] long ObjectSizeBytes,
    [property: JsonPropertyName("object_sha256"), JsonRequired] string ObjectSha256,
    [property: JsonPropertyName("artifact_ids"), JsonRequired] string[] ArtifactIds,
    [property: JsonPropertyName("package_signing_key_id"), JsonRequired] string PackageSigningKeyId,
    [property: JsonPropertyName("package_signing_key_sha256"), JsonRequired] string PackageSigningKeySha256,
    [property: JsonPropertyName("package_signing_key_pem_sha256"), JsonRequired] string PackageSigningKeyPemSha256,
    [property: JsonPropertyName("license_signing_key_id"), JsonRequired] string LicenseSigningKeyId,
    [property: JsonPropertyName("license_signing_key_sha256"), JsonRequired] string LicenseSigningKeySha256);

/// <summary>
/// Holds the same five signing-key fields as the approval, without JSON attributes.
/// </summary>
internal sealed record TestRuntimeSigningPins(
    string PackageSigningKeyId,
    string PackageSigningKeySha256,
    string PackageSigningKeyPemSha256,
    string LicenseSigningKeyId,
    string LicenseSigningKeySha256);
