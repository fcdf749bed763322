/*
 * Describes the JSON form of an encrypted package: one record per encrypted file and one for the
 * encryption settings. The JsonPropertyName attributes map each positional property to its
 * snake_case key for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Keeps the size and SHA-256 digest of both ciphertext and plaintext, plus the file's own base64
/// nonce and tag.
/// </summary>
public sealed record EncryptedPackageFile(
    [property: JsonPropertyName("artifact_id")] string ArtifactId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("ciphertext_path")] string CiphertextPath,
    [property: JsonPropertyName("ciphertext_size_bytes")] long CiphertextSizeBytes,
    [property: JsonPropertyName("ciphertext_sha256")] string CiphertextSha256,
    [property: JsonPropertyName("plaintext_size_bytes")] long PlaintextSizeBytes,
    [property: JsonPropertyName("plaintext_sha256")] string PlaintextSha256,
    [property: JsonPropertyName("nonce_base64")] string NonceBase64,
    [property: JsonPropertyName("tag_base64")] string TagBase64);

/// <summary>
/// NonceBytes and TagBytes hold byte lengths as integers.
/// </summary>
public sealed record EncryptedPackageEncryption(
    [property: JsonPropertyName("algorithm")] string Algorithm,
    [property: JsonPropertyName("dek_key_id")] string DekKeyId,
    [property: JsonPropertyName("nonce_bytes")] int NonceBytes,
    [property: JsonPropertyName("tag_bytes")] int TagBytes,
    [property: JsonPropertyName("aad_version")] int AadVersion);
