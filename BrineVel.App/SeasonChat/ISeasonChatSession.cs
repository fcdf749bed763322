namespace BrineVel.App.SeasonChat;

/// <summary>
/// The season task chat as the task view sees it: one room per task id, presence, messages and
/// the @ mentions addressed to the signed-in user. Changed is raised after any of these change.
/// </summary>
internal interface ISeasonChatSession : IDisposable
{
    string UserId { get; }
    string? CurrentRoom { get; }
    string Status { get; }
    bool Available { get; }
    event EventHandler? Changed;
    IReadOnlyList<ChatMention> Mentions { get; }
    IReadOnlyList<ChatMember> Members(string roomId);
    int MemberCount(string roomId);
    IReadOnlyList<ChatMember> Participants(string roomId);
    IReadOnlyList<ChatMessage> Messages(string roomId);
    ChatMember? Profile(string userId);
    void Join(string roomId);
    void Leave();
    Task SendAsync(string text, IReadOnlyCollection<string> mentionIds);
    Task<ChatMember?> LoadProfileAsync(string userId, CancellationToken cancellationToken);
    void ReadMention(string messageId);
}
