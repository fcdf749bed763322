/*
 * Pairs a chat message with the author name shown for it.
 */
namespace BrineVel.App.SeasonChat;

internal sealed record ChatMention(ChatMessage Message, string AuthorName);
