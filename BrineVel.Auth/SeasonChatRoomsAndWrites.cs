/*
 * Declares the JSON shapes for season chat: a message, a mention that pairs a message with its
 * author's name, and a snapshot that bundles a room's state under a sequence number.
 */
using System.Text.Json.Serialization;

namespace BrineVel.Auth;

/// <summary>
/// No key is marked required, so a payload that omits one deserializes to null or default values
/// instead of failing.
/// </summary>
public sealed record SeasonChatMessage(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("room_id")] string RoomId,
	[property: JsonPropertyName("author_id")] string AuthorId,
	[property: JsonPropertyName("text")] string Text,
	[property: JsonPropertyName("mention_ids")] string[] MentionIds,
	[property: JsonPropertyName("sent_at")] DateTimeOffset SentAt);

public sealed record SeasonChatMention(
	[property: JsonPropertyName("message")] SeasonChatMessage Message,
	[property: JsonPropertyName("author_name")] string AuthorName);

/// <summary>
/// Every key is marked JsonRequired, so deserialization throws if any key is absent.
/// </summary>
public sealed record SeasonChatSnapshot(
	[property: JsonPropertyName("room_id"), JsonRequired] string RoomId,
	[property: JsonPropertyName("sequence"), JsonRequired] long Sequence,
	[property: JsonPropertyName("rooms"), JsonRequired] SeasonChatRoom[] Rooms,
	[property: JsonPropertyName("participants"), JsonRequired] SeasonChatMember[] Participants,
	[property: JsonPropertyName("profiles"), JsonRequired] SeasonChatMember[] Profiles,
	[property: JsonPropertyName("messages"), JsonRequired] SeasonChatMessage[] Messages,
	[property: JsonPropertyName("mentions"), JsonRequired] SeasonChatMention[] Mentions);
