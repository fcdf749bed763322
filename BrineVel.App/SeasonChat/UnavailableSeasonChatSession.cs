namespace BrineVel.App.SeasonChat;

/// <summary>
/// The chat while no account is signed in: the task browser works, every room stays empty and
/// joining or sending is refused with the status text.
/// </summary>
internal sealed class UnavailableSeasonChatSession : ISeasonChatSession
{
    public string UserId => "";
    public string? CurrentRoom => null;
    public string Status => "登录后可进入任务聊天室。";
    public bool Available => false;
    // Nothing here ever changes, so handlers are not kept.
    public event EventHandler? Changed { add { } remove { } }
    public IReadOnlyList<ChatMention> Mentions => Array.Empty<ChatMention>();
    public IReadOnlyList<ChatMember> Members(string roomId) => Array.Empty<ChatMember>();
    public int MemberCount(string roomId) => 0;
    public IReadOnlyList<ChatMember> Participants(string roomId) => Array.Empty<ChatMember>();
    public IReadOnlyList<ChatMessage> Messages(string roomId) => Array.Empty<ChatMessage>();
    public ChatMember? Profile(string userId) => null;
    public void Join(string roomId) => throw new InvalidOperationException(Status);
    public void Leave() { }
    public Task SendAsync(string text, IReadOnlyCollection<string> mentionIds) => Task.FromException(new InvalidOperationException(Status));
    public Task<ChatMember?> LoadProfileAsync(string userId, CancellationToken cancellationToken) => Task.FromResult<ChatMember?>(null);
    public void ReadMention(string messageId) { }
    public void Dispose() { }
}
