/*
 * Deserializes economy responses with strict rules: snake_case names matched case-sensitively,
 * unknown members rejected, and nesting limited to 32 levels. Every property with a getter or
 * setter is marked required, so a missing field fails. A JSON null is also rejected.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace BrineVel.Economy;

public static class EconomyJson {
    public static JsonSerializerOptions Options { get; } = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false, MaxDepth = 32, TypeInfoResolver = new DefaultJsonTypeInfoResolver {
            Modifiers = { static info => { foreach (var property in info.Properties) if (property.Get is not null || property.Set is not null) property.IsRequired = true; } }
        }
    };
    public static T Read<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("economy_empty_json");
}
