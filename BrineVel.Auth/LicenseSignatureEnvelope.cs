using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Signature envelope of a license. JSON keys: algorithm, key_id, signature_base64.
/// </summary>
public sealed record LicenseSignatureEnvelope(
    [property: JsonPropertyName("algorithm"), JsonRequired] string Algorithm,
    [property: JsonPropertyName("key_id"), JsonRequired] string KeyId,
    [property: JsonPropertyName("signature_base64"), JsonRequired] string SignatureBase64);
