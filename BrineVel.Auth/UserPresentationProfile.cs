/*
 * JSON records for a user's display profile. The full profile requires every property, custom tags
 * included, and yields a reduced public view.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// None of these properties is marked required, unlike in the other two records.
/// </summary>
public sealed record UserPresentationFields([property: JsonPropertyName("nickname")] string Nickname, [property: JsonPropertyName("avatar_id")] string AvatarId, [property: JsonPropertyName("identity_tags")] string[] IdentityTags, [property: JsonPropertyName("custom_identity_tags")] string[] CustomIdentityTags);
public sealed record UserGameIdentity([property: JsonPropertyName("game_id"), JsonRequired] string GameId, [property: JsonPropertyName("show_game_id"), JsonRequired] bool ShowGameId);
public sealed record UserPresentationProfile([property: JsonPropertyName("nickname"), JsonRequired] string Nickname, [property: JsonPropertyName("avatar_id"), JsonRequired] string AvatarId, [property: JsonPropertyName("game_id"), JsonRequired] string GameId, [property: JsonPropertyName("show_game_id"), JsonRequired] bool ShowGameId, [property: JsonPropertyName("identity_tags"), JsonRequired] string[] IdentityTags)
{
    [JsonPropertyName("custom_identity_tags"), JsonRequired]
    public string[] CustomIdentityTags { get; init; } = [];
    public static UserPresentationProfile Empty => new("", "scout", "", true, []);
    /// <summary>
    /// The game id is shown only when ShowGameId is set and the id is not blank, so Empty yields
    /// null. Identity tags are copied into a new array, and custom tags are left out.
    /// </summary>
    public PublicUserPresentation ToPublic() => new(Nickname, AvatarId, ShowGameId && !string.IsNullOrWhiteSpace(GameId) ? GameId : null, [.. IdentityTags]);
    /// <summary>
    /// Replaces the record's generated ToString so that logs do not print the nickname or game id.
    /// </summary>
    public override string ToString() => "UserPresentationProfile [redacted]";
}
