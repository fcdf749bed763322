/*
 * Passes a profile draft through UserPresentationRules.Normalize and then Validate, and checks the
 * message returned for a game id that breaks a rule. The three cases are a blocked term, a
 * zero-width character, and more than 64 characters. The same draft with the game id 12345 must
 * validate to null, so the game id alone causes each refusal.
 */
using BrineVel.Auth;

namespace BrineVel.Tests.App;

public sealed class UserProfileRulesTests
{
    /// <summary>UserProfileEditor's save normalizes the draft and stops at the first rule it breaks.</summary>
    [Theory]
    [InlineData("外 挂-007", "游戏 ID包含不允许使用的内容，请修改后重试。")]
    [InlineData("abc\u200bdef", "游戏 ID 最多 64 个字，不能包含控制字符或不可见字符。")]
    [InlineData(null, "游戏 ID 最多 64 个字，不能包含控制字符或不可见字符。")]
    public void Profile_save_refuses_a_game_id_with_a_blocked_term_or_invalid_characters(string? gameId, string expected)
    {
        // The null row stands for a 65-character game id, one over the limit that the message
        // states.
        var draft = UserPresentationProfile.Empty with { Nickname = "阿狸", AvatarId = "op_luna", GameId = gameId ?? new string('9', 65) };

        // This control case gives null, meaning the nickname and avatar pass, so each failure
        // below comes from the game id alone.
        Assert.Null(UserPresentationRules.Validate(UserPresentationRules.Normalize(draft with { GameId = "12345" })));
        Assert.Equal(expected, UserPresentationRules.Validate(UserPresentationRules.Normalize(draft)));
    }
}
