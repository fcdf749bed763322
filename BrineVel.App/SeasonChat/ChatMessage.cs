namespace BrineVel.App.SeasonChat;

/// <summary>RoomId is the season task id; SentAt is in local time for display.</summary>
internal sealed record ChatMessage(
    string Id,
    string RoomId,
    string AuthorId,
    string Text,
    string[] MentionIds,
    DateTimeOffset SentAt);
