/*
 * Checks the season chat calls on ProductAccountSession against the fake server from
 * AuthData.SignedInServer: a pulse that joins a room, a send, a mention read and a pulse that
 * leaves, each made after login. The test reads back both the parsed replies and the raw request
 * bodies the fake recorded. Those bodies are indexed by call order, so the four calls must run one
 * after another. A chat call for a user id other than the signed-in one must throw before any
 * request. OnlineSeasonChatSession.Friendly maps an exception's status and code to user-facing
 * text.
 */
using System.Net;
using BrineVel.App.SeasonChat;
using BrineVel.Auth;
using static BrineVel.Tests.Auth.AuthData;

namespace BrineVel.Tests.App;

/// <summary>
/// OnlineSeasonChatSession runs on a WPF DispatcherTimer, which does not load here; these follow
/// the calls it makes on the account session (state write on Join/Leave, pulse then send, mention
/// read) with the replies the test builds.
/// </summary>
public sealed class SeasonChatTests
{
    /// <summary>
    /// The mentions text is spliced raw into the array, so callers pass ids already quoted, such as
    /// "\"u-bob\"", and the default gives an empty array. sent_at goes through AuthData.Time, so it
    /// is whole-second UTC with a trailing Z.
    /// </summary>
    private static string Message(string id, string room, string text, string mentions = "") =>
        $$"""{"id":"{{id}}","room_id":"{{room}}","author_id":"u-bob","text":"{{text}}","mention_ids":[{{mentions}}],"sent_at":"{{Time(DateTimeOffset.UtcNow)}}"}""";

    [Fact]
    public async Task Join_send_and_mention_read_go_out_as_the_signed_in_user()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        // Any catalog task id serves as a room id here; Tasks[3] is the same entry
        // SeasonTaskCatalogTests reuses.
        var room = SeasonTaskCatalog.Tasks[3].Id;
        // The message mentions the signed-in UserId, so the pulse reply can carry it both as a
        // room message and as a mention addressed to this user.
        var mention = Message("m2", room, "@阿狸 集合", $"\"{UserId}\"");
        // The reply holds exactly one room with one member, one message and one mention; the
        // assertions below use Single, so adding entries to any of these lists makes them throw.
        server.On("POST /api/v1/season-chat/pulse", HttpStatusCode.OK,
            $$$"""{"room_id":"{{{room}}}","sequence":1,"rooms":[{"room_id":"{{{room}}}","members":[{"user_id":"u-bob","profile":{"nickname":"阿博","avatar_id":"op_luna","game_id":"","identity_tags":[]}}],"count":1}],"participants":[],"profiles":[],"messages":[{{{mention}}}],"mentions":[{"message":{{{mention}}},"author_name":"阿博"}]}""");
        server.On("POST /api/v1/season-chat/messages", HttpStatusCode.OK, Message("m3", room, "收到 @阿博", "\"u-bob\""));
        server.On("POST /api/v1/season-chat/mentions/read", HttpStatusCode.NoContent, "");

        // The pulse that names a room is the join: sequence 1 with the room id, sent on connection
        // c1.
        var joined = await session.PulseChatAsync(UserId, new SeasonChatStateWrite("c1", 1, room), CancellationToken.None);
        var sent = await session.SendChatAsync(UserId, new SeasonChatMessageWrite("c1", 1, room, "cm-1", "收到 @阿博", ["u-bob"]), CancellationToken.None);
        // The id comes from the parsed mention (m2), so the read body shows that the parsed
        // message id is sent back unchanged.
        await session.ReadChatMentionAsync(UserId, "c1", joined.Mentions.Single().Message.Id, CancellationToken.None);
        // A null room under sequence 2 is the leave; the null! only silences the nullable warning
        // for the record's room parameter.
        await session.PulseChatAsync(UserId, new SeasonChatStateWrite("c1", 2, null!), CancellationToken.None);

        Assert.Equal("阿博", joined.Mentions.Single().AuthorName);
        Assert.Equal([UserId], joined.Mentions.Single().Message.MentionIds);
        Assert.Equal("op_luna", joined.Rooms.Single().Members.Single().Profile.AvatarId);
        Assert.Equal("@阿狸 集合", joined.Messages.Single().Text);
        Assert.Equal(["u-bob"], sent.MentionIds);
        Assert.Equal("m3", sent.Id);
        // Filtering on the season-chat route drops the login and account requests, leaving the
        // four chat bodies in send order: join pulse, send, mention read, leave pulse.
        var bodies = server.Requests.Where(r => r.Route.Contains("season-chat")).Select(r => r.Body).ToArray();
        Assert.Equal($$"""{"connection_id":"c1","sequence":1,"room_id":"{{room}}"}""", bodies[0]);
        Assert.Contains("\"mention_ids\":[\"u-bob\"]", bodies[1]);
        Assert.Contains("\"client_message_id\":\"cm-1\"", bodies[1]);
        Assert.Equal("""{"connection_id":"c1","message_id":"m2"}""", bodies[2]);
        // Leave writes the state with no room under the next sequence.
        Assert.Equal("""{"connection_id":"c1","sequence":2,"room_id":null}""", bodies[3]);
        // Every chat call carries the access token issued at login ("access-1" from
        // AuthData.Tokens), so none of them triggered a refresh to access-2.
        Assert.All(server.Requests.Where(r => r.Route.Contains("season-chat")), r => Assert.Equal("Bearer access-1", r.Request.Headers.Authorization!.ToString()));
    }

    [Fact]
    public async Task Chat_for_another_user_is_refused_before_any_request()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");

        // Any id other than AuthData.UserId stands for another account; the check happens on the
        // session before anything reaches the server.
        var other = await Assert.ThrowsAsync<ProductAccountException>(() =>
            session.PulseChatAsync("someone-else", new SeasonChatStateWrite("c1", 1, "s1:a:1"), CancellationToken.None));

        Assert.Equal("profile_account_changed", other.Code);
        // Only the login and account requests reach the server; no chat route is hit.
        Assert.DoesNotContain(server.Requests, r => r.Route.Contains("season-chat"));
    }

    /// <summary>
    /// Each row pairs a status and a code with the expected text. The exception message "x" is
    /// never shown, so Friendly builds its text from status and code alone.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, "unavailable", "聊天室暂时不可用，正在自动重试。")]
    [InlineData(HttpStatusCode.BadRequest, "content_rejected", "消息包含不允许使用的内容，请修改后发送。")]
    public void Chat_errors_show_the_text_for_their_status_and_code(HttpStatusCode status, string code, string expected) =>
        Assert.Equal(expected, OnlineSeasonChatSession.Friendly(new ProductAccountException(code, "x", statusCode: status)));
}
