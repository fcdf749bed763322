using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// The signed package-manifest.json. Names are the snake_case labels the verifier reports; the
/// verifier checks every member, so none is marked required here.
/// </summary>
public sealed record EncryptedPackageManifest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("artifact_type")] string ArtifactType,
    [property: JsonPropertyName("package_id")] string PackageId,
    [property: JsonPropertyName("package_version")] string PackageVersion,
    [property: JsonPropertyName("model_version")] string ModelVersion,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("signing_key_id")] string SigningKeyId,
    [property: JsonPropertyName("compatibility")] EncryptedPackageCompatibility Compatibility,
    [property: JsonPropertyName("encryption")] EncryptedPackageEncryption Encryption,
    [property: JsonPropertyName("files")] EncryptedPackageFile[] Files);

public sealed record EncryptedPackageCompatibility(
    [property: JsonPropertyName("minimum_client_version")] string MinimumClientVersion,
    [property: JsonPropertyName("model_contract_version")] string ModelContractVersion,
    [property: JsonPropertyName("input_contract_version")] string InputContractVersion,
    [property: JsonPropertyName("output_contract_version")] string OutputContractVersion,
    [property: JsonPropertyName("class_count")] int ClassCount);
