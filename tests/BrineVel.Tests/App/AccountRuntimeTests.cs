using System.Net;
using BrineVel.App;
using BrineVel.Auth;
using BrineVel.ClientObservability;
using static BrineVel.Tests.Auth.AuthData;

namespace BrineVel.Tests.App;

public sealed class AccountRuntimeTests
{
    [Fact]
    public async Task Login_publishes_an_authenticated_snapshot_and_logout_signs_out()
    {
        // SignedInServer yields the session, the fake server and the token store.
        var (session, _, store) = SignedInServer();
        var runtime = new AppAccountRuntime(session, new DeviceKeyService());
        var published = new List<ProductSessionSnapshot>();
        runtime.AccountChanged += (_, snapshot) => published.Add(snapshot);

        await runtime.LoginAsync("alice", "secret-pass");

        Assert.True(published.Last().IsAuthenticated);
        Assert.Equal(UserId, published.Last().Profile!.UserId);

        var invalidated = 0;
        // Subscribed after login, so only the invalidation from logout is counted.
        runtime.SecurityContextInvalidated += (_, _) => invalidated++;
        await runtime.LogoutAsync();

        Assert.Equal(ProductSessionState.SignedOut, published.Last().State);
        Assert.Null(published.Last().Profile);
        // Logout must also clear the persisted tokens, not only the published snapshot.
        Assert.Null(store.Tokens);
        Assert.Equal(1, invalidated);
    }

    [Fact]
    public async Task Observation_call_refreshes_once_after_a_refused_token()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        var tokens = new List<string>();

        var result = await new ObservationAccountAuthentication(session).ExecuteAsync(UserId, (token, _) =>
        {
            tokens.Add(token);
            // The first token is refused and the retry with the refreshed token returns 7.
            return tokens.Count == 1 ? throw new ObservationUnauthorizedException() : Task.FromResult(7);
        }, CancellationToken.None);

        Assert.Equal(7, result);
        // The retry must carry the token issued by the refresh, and the refresh must run once.
        Assert.Equal(["access-1", "access-2"], tokens);
        Assert.Equal(1, server.Count("POST /api/v1/auth/refresh"));
    }

    [Fact]
    public async Task Observation_call_gives_up_after_the_second_refusal()
    {
        var (session, _, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        var calls = 0;

        await Assert.ThrowsAsync<ObservationUnauthorizedException>(() => new ObservationAccountAuthentication(session)
            .ExecuteAsync<int>(UserId, (_, _) => { calls++; throw new ObservationUnauthorizedException(); }, CancellationToken.None));

        // Exactly one retry: the second refusal propagates instead of refreshing again.
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task Observation_call_for_another_user_never_gets_the_token()
    {
        var (session, _, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        var called = false;

        // The user id differs from the signed-in one, so the operation must never run and receive
        // the token.
        var error = await Assert.ThrowsAsync<ProductAccountException>(() => new ObservationAccountAuthentication(session)
            .ExecuteAsync(Guid.NewGuid().ToString(), (_, _) => { called = true; return Task.FromResult(0); }, CancellationToken.None));

        Assert.Equal("observation_account_changed", error.Code);
        Assert.False(called);
    }

    [Theory]
    [InlineData("   ", "secret", "secret", "请输入账号。")]
    [InlineData("alice", "", "", "请输入密码。")]
    [InlineData("alice", "secret", "secreT", "两次输入的密码不一致。")]
    public void Registration_input_refuses_an_empty_or_mismatched_form(string username, string password, string confirmation, string message)
    {
        var error = Assert.Throws<InvalidOperationException>(() => AccountRegistrationInput.ValidateAndNormalize(username, password, confirmation));
        Assert.Equal(message, error.Message);
        // The happy path trims the account name, and it is checked in every theory case.
        Assert.Equal("alice", AccountRegistrationInput.ValidateAndNormalize("  alice ", "secret", "secret"));
    }
}
