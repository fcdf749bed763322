/*
 * Holds exact-match serializer options and a pre-pass that rejects JSON whose objects repeat a
 * property name. ValidateNoDuplicateProperties walks the whole document once with Utf8JsonReader,
 * recursing through Inspect.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

public static class StrictJson
{
    /// <summary>
    /// Property names must match exactly in case and spelling, and unknown JSON members make
    /// deserialization fail.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = false, PropertyNamingPolicy = null, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, DefaultIgnoreCondition = JsonIgnoreCondition.Never };
    public static void ValidateNoDuplicateProperties(ReadOnlySpan<byte> bytes)
    {
        var reader = new Utf8JsonReader(bytes, new() { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 32 });
        // Exactly one top-level value is allowed, and any token after it throws. Nesting deeper
        // than 32 levels fails inside the reader.
        if (!reader.Read()) throw new JsonException("JSON 为空。"); Inspect(ref reader); if (reader.Read()) throw new JsonException("JSON 包含尾随内容。");
    }
    private static void Inspect(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                // Names are tracked per object, so the same key may appear in sibling or nested
                // objects. GetString returns unescaped text, so an escaped duplicate is still
                // caught.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException("JSON 对象结构无效。");
                    var name = reader.GetString() ?? throw new JsonException("JSON 属性名为空。");
                    if (!seen.Add(name)) throw new JsonException("JSON 包含重复属性。");
                    if (!reader.Read()) throw new JsonException("JSON 属性缺少值。");
                    // Inspect returns with the reader on the value's last token, so the loop's
                    // next Read lands on the following name or the closing brace.
                    Inspect(ref reader);
                }
                if (reader.TokenType != JsonTokenType.EndObject) throw new JsonException("JSON 对象未闭合。");
                break;
            case JsonTokenType.StartArray:
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) Inspect(ref reader);
                if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("JSON 数组未闭合。");
                break;
            case JsonTokenType.String: case JsonTokenType.Number: case JsonTokenType.True: case JsonTokenType.False: case JsonTokenType.Null: break;
            default: throw new JsonException("JSON 值类型无效。");
        }
    }
}
