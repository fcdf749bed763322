using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrineVel.Auth;

/// <summary>
/// The signed JSON form: object keys in ordinal order, no whitespace, relaxed escaping (the same
/// form the price feed signs). Signer and verifier must agree on it byte for byte.
/// </summary>
public static class CanonicalJson
{
    public static byte[] Serialize<T>(T value)
    {
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value, StrictJson.SerializerOptions));
        return Canonicalize(document.RootElement);
    }

    /// <summary>The canonical bytes of an element already parsed (the price feed's manifest).</summary>
    public static byte[] Canonicalize(JsonElement element)
    {
        using var stream = new MemoryStream();
        // The encoder decides which characters get escaped, so the canonical bytes, and with them
        // signatures and ETags, depend on it; changing it stops matching signatures from
        // verifying.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            Write(writer, element);
        return stream.ToArray();
    }

    /// <summary>
    /// Strict parse of signed or to-be-verified bytes; every failure is a CryptographicException
    /// so callers treat a malformed document like a bad signature.
    /// </summary>
    public static T Parse<T>(byte[] bytes, int maximumBytes, string label)
    {
        if (bytes is null || bytes.Length == 0 || bytes.Length > maximumBytes)
            throw new CryptographicException(label + "大小无效。");
        try
        {
            StrictJson.ValidateNoDuplicateProperties(bytes);
            return JsonSerializer.Deserialize<T>(bytes, StrictJson.SerializerOptions)
                ?? throw new CryptographicException(label + "为空。");
        }
        catch (JsonException exception)
        {
            throw new CryptographicException(label + "格式无效。", exception);
        }
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray()) Write(writer, item);
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
