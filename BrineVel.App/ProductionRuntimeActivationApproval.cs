/*
 * Represents an activation approval document as an immutable record that System.Text.Json binds to
 * snake_case JSON property names.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrineVel.ClientObservability;
using BrineVel.Platform.Windows;

namespace BrineVel.App;

/// <summary>
/// JsonRequired makes deserialization throw when any of the twelve properties is absent. It checks
/// only that the property is present, so nulls, empty strings and zero or negative counts and sizes
/// are not rejected here.
/// </summary>
internal sealed record ProductionRuntimeActivationApproval(
    [property:JsonPropertyName("service_origin")][property:JsonRequired]string ServiceOrigin,
    [property:JsonPropertyName("channel")][property:JsonRequired]string Channel,
    [property:JsonPropertyName("model_contract_version")][property:JsonRequired]string ModelContractVersion,
    [property:JsonPropertyName("input_contract_version")][property:JsonRequired]string InputContractVersion,
    [property:JsonPropertyName("output_contract_version")][property:JsonRequired]string OutputContractVersion,
    [property:JsonPropertyName("required_artifact_count")][property:JsonRequired]int RequiredArtifactCount,
    [property:JsonPropertyName("maximum_object_size_bytes")][property:JsonRequired]long MaximumObjectSizeBytes,
    [property:JsonPropertyName("maximum_plaintext_artifact_size_bytes")][property:JsonRequired]long MaximumPlaintextArtifactSizeBytes,
    [property:JsonPropertyName("package_signing_key_id")][property:JsonRequired]string PackageSigningKeyId,
    [property:JsonPropertyName("package_signing_key_sha256")][property:JsonRequired]string PackageSigningKeySha256,
    [property:JsonPropertyName("license_signing_key_id")][property:JsonRequired]string LicenseSigningKeyId,
    [property:JsonPropertyName("license_signing_key_sha256")][property:JsonRequired]string LicenseSigningKeySha256);
