/*
 * Defines the JSON shapes for season chat rooms, their members and the client's state and message
 * writes, with snake_case wire names fixed by attributes.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// Count defaults to 0 when not supplied to the constructor.
/// </summary>
public sealed record SeasonChatRoom(
    [property: JsonPropertyName("room_id")] string RoomId,
    [property: JsonPropertyName("members")] SeasonChatMember[] Members,
    [property: JsonPropertyName("count")] int Count = 0);

public sealed record SeasonChatMember(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("profile")] PublicUserPresentation Profile);

/// <summary>
/// Both write records carry a connection id and a sequence number alongside the room id.
/// </summary>
public sealed record SeasonChatStateWrite(
    [property: JsonPropertyName("connection_id")] string ConnectionId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("room_id")] string RoomId);

/// <summary>
/// Adds a client-side message id, the text and the mentioned user ids to the common write fields.
/// </summary>
public sealed record SeasonChatMessageWrite(
    [property: JsonPropertyName("connection_id")] string ConnectionId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("room_id")] string RoomId,
    [property: JsonPropertyName("client_message_id")] string ClientMessageId,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("mention_ids")] string[] MentionIds);
