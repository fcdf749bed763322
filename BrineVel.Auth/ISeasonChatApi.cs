/*
 * Season chat calls, each with a token: pulse the current state to get a snapshot, send a message,
 * disconnect, and mark a mention read by connection and message ID.
 */
namespace BrineVel.Auth;

public interface ISeasonChatApi
{
	Task<SeasonChatSnapshot> PulseChatAsync(string token, SeasonChatStateWrite state, CancellationToken cancellationToken);
	Task<SeasonChatMessage> SendChatAsync(string token, SeasonChatMessageWrite message, CancellationToken cancellationToken);
	Task DisconnectChatAsync(string token, SeasonChatStateWrite state, CancellationToken cancellationToken);
	Task ReadChatMentionAsync(string token, string connectionId, string messageId, CancellationToken cancellationToken);
}
