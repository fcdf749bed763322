/*
 * Drives the product account session against a scripted HTTP server from AuthData.SignedInServer.
 * That helper returns the session, the server and the token store. The server records each
 * request's route, message and body, and server.On replaces the reply for one route. Tests seed
 * tokens or sign in first, then check the published snapshot state and reason, what was stored or
 * cleared, and what was sent.
 */
using System.Net;
using BrineVel.Auth;
using static BrineVel.Tests.Auth.AuthData;

namespace BrineVel.Tests.Auth;

public sealed class ProductAccountSessionTests
{
    [Fact]
    public async Task Restore_refreshes_stored_tokens_and_loads_the_profile()
    {
        var (session, server, store) = SignedInServer();
        // A stored access token "stale" timestamped now, plus the real refresh token, sends
        // RestoreAsync through the refresh route before it loads the profile.
        store.Tokens = new AccountTokens("stale", Refresh, DateTimeOffset.UtcNow);

        await session.RestoreAsync();

        Assert.Equal(ProductSessionState.Authenticated, session.Snapshot.State);
        Assert.Equal(UserId, session.Snapshot.Profile!.UserId);
        Assert.Equal("access-2", store.Tokens!.AccessToken);
        Assert.Contains(Refresh, server.Requests.Single(r => r.Route == "POST /api/v1/auth/refresh").Body);
        // The profile request must carry the refreshed token "access-2" and not the stale one.
        Assert.Equal("Bearer access-2", server.Requests.Single(r => r.Route == "GET /api/v1/me").Request.Headers.Authorization!.ToString());
    }

    /// <summary>
    /// Columns are entitlement status, hours until the entitlement ends, device status, feature and
    /// expected state. For example, -1 hours puts the end an hour in the past and gives
    /// EntitlementExpired.
    /// </summary>
    [Theory]
    [InlineData("revoked", 24, "active", "model_use", ProductSessionState.NoModelEntitlement)]
    [InlineData("active", 24, "active", "price_view", ProductSessionState.NoModelEntitlement)]
    [InlineData("active", -1, "active", "model_use", ProductSessionState.EntitlementExpired)]
    [InlineData("active", 24, "revoked", "model_use", ProductSessionState.DeviceRevoked)]
    public async Task Restore_publishes_the_state_the_entitlement_and_device_give(
        string entitlementStatus, int validUntilHours, string deviceStatus, string feature, ProductSessionState expected)
    {
        var (session, _, store) = SignedInServer(Me(entitlementStatus, validUntilHours, deviceStatus, feature));
        store.Tokens = new AccountTokens("stale", Refresh, DateTimeOffset.UtcNow);
        var invalidated = 0;
        session.SecurityContextInvalidated += (_, _) => invalidated++;

        await session.RestoreAsync();

        Assert.Equal(expected, session.Snapshot.State);
        // These restrictive states still load the profile but are not authenticated.
        Assert.NotNull(session.Snapshot.Profile);
        Assert.False(session.Snapshot.IsAuthenticated);
        // SecurityContextInvalidated must fire exactly once for each such restore.
        Assert.Equal(1, invalidated);
    }

    [Fact]
    public async Task Restore_with_a_refused_refresh_requires_signing_in_again()
    {
        var (session, server, store) = SignedInServer();
        // A refused refresh must clear the stored tokens and publish the server's error code as
        // the snapshot reason.
        server.On("POST /api/v1/auth/refresh", HttpStatusCode.Unauthorized, """{"error":{"code":"refresh_revoked","message":"x"}}""");
        store.Tokens = new AccountTokens("stale", Refresh, DateTimeOffset.UtcNow);

        await session.RestoreAsync();

        Assert.Equal(ProductSessionState.OfflineAuthenticationRequired, session.Snapshot.State);
        Assert.Equal("refresh_revoked", session.Snapshot.Reason);
        Assert.Null(store.Tokens);
    }

    [Fact]
    public async Task Login_saves_tokens_and_loads_the_profile()
    {
        var (session, server, store) = SignedInServer();

        // The padded login name reaches the server trimmed to "alice", along with the installation
        // id the helper set up.
        await session.LoginAsync("  alice ", "secret-pass");

        Assert.Equal(ProductSessionState.Authenticated, session.Snapshot.State);
        Assert.Equal("access-1", store.Tokens!.AccessToken);
        var body = server.Requests.Single(r => r.Route == "POST /api/v1/auth/login").Body!;
        Assert.Contains("\"login_name\":\"alice\"", body);
        Assert.Contains("\"installation_id\":\"install-1\"", body);
    }

    [Fact]
    public async Task Login_with_wrong_password_reports_invalid_credentials()
    {
        var (session, server, store) = SignedInServer();
        // A 401 with an empty body still maps to the invalid_credentials code, and nothing is
        // stored.
        server.On("POST /api/v1/auth/login", HttpStatusCode.Unauthorized, "");

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.LoginAsync("alice", "bad"));

        Assert.Equal("invalid_credentials", error.Code);
        Assert.Null(store.Tokens);
        Assert.Null(session.Snapshot.Profile);
    }

    [Fact]
    public async Task Register_creates_the_account_then_signs_in()
    {
        var (session, server, _) = SignedInServer();
        // Registration returns 201, after which the session signs in through the login route the
        // helper already answers.
        server.On("POST /api/v1/auth/register", HttpStatusCode.Created, """{"status":"registered"}""");

        await session.RegisterAsync("alice", "secret-pass", "2025-01");

        Assert.Contains("\"agreement_version\":\"2025-01\"", server.Requests.Single(r => r.Route == "POST /api/v1/auth/register").Body);
        Assert.Equal(ProductSessionState.Authenticated, session.Snapshot.State);
    }

    [Fact]
    public async Task Register_whose_login_fails_is_reported_as_registration_login_failed()
    {
        var (session, server, _) = SignedInServer();
        server.On("POST /api/v1/auth/register", HttpStatusCode.Created, """{"status":"registered"}""");
        // Registration succeeds but the next login gets 503, which is reported under its own code
        // with the 503 status kept.
        server.On("POST /api/v1/auth/login", HttpStatusCode.ServiceUnavailable, "");

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.RegisterAsync("alice", "secret-pass", "2025-01"));

        Assert.Equal("registration_login_failed", error.Code);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, error.StatusCode);
    }

    [Fact]
    public async Task Logout_keeps_a_pending_logout_until_the_server_confirms_it()
    {
        var pending = new MemoryPendingLogoutStore();
        var (session, server, store) = SignedInServer(pendingLogout: pending);
        await session.LoginAsync("alice", "secret-pass");
        // Logout fails on the server, yet the session signs out locally, clears tokens and keeps
        // the refresh token in the pending store.
        server.On("POST /api/v1/auth/logout", HttpStatusCode.ServiceUnavailable, "");

        await session.LogoutAsync();

        Assert.Equal(ProductSessionState.SignedOut, session.Snapshot.State);
        Assert.Equal("logout_pending", session.Snapshot.Reason);
        Assert.Null(store.Tokens);
        Assert.Equal(Refresh, pending.Pending!.RefreshToken);
        // New sign-ins are blocked with logout_pending while a revoke is still owed.
        var blocked = await Assert.ThrowsAsync<ProductAccountException>(() => session.LoginAsync("bob", "secret-pass"));
        Assert.Equal("logout_pending", blocked.Code);

        // Once the server answers 204, the retry must report success and clear both the pending
        // entry and the snapshot reason.
        server.On("POST /api/v1/auth/logout", (_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));
        Assert.True(await session.RetryPendingLogoutAsync());

        Assert.Null(pending.Pending);
        Assert.Null(session.Snapshot.Reason);
        var revoke = server.Requests.Last(r => r.Route == "POST /api/v1/auth/logout");
        // The revoke is sent without a bearer header and carries the refresh token in the body.
        Assert.Null(revoke.Request.Headers.Authorization);
        Assert.Contains(Refresh, revoke.Body);
    }

    [Fact]
    public async Task Devices_mark_the_current_one_and_unbinding_it_ends_the_session()
    {
        var (session, server, store) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        // dev-1 is the device the session signed in with, so only it is marked current.
        server.On("GET /api/v1/me/devices", HttpStatusCode.OK, $"[{Device("dev-1")},{Device("dev-2")}]");
        server.On("DELETE /api/v1/me/devices/dev-2", (_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));
        server.On("DELETE /api/v1/me/devices/dev-1", (_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));

        var devices = await session.GetDevicesAsync();
        Assert.Equal(["dev-1"], devices.Where(d => d.IsCurrent).Select(d => d.DeviceId));

        // Unbinding another device leaves the session authenticated.
        await session.UnbindDeviceAsync("dev-2");
        Assert.Equal(ProductSessionState.Authenticated, session.Snapshot.State);

        // Unbinding the current device ends the session, clears tokens and sets reason
        // current_device_unbound.
        await session.UnbindDeviceAsync("dev-1");
        Assert.Equal(ProductSessionState.OfflineAuthenticationRequired, session.Snapshot.State);
        Assert.Equal("current_device_unbound", session.Snapshot.Reason);
        Assert.Null(store.Tokens);
    }

    [Fact]
    public async Task User_presentation_is_read_and_saved_only_for_the_expected_account()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        const string profile = """{"nickname":"阿狸","avatar_id":"scout","game_id":"","show_game_id":true,"identity_tags":[],"custom_identity_tags":[]}""";
        server.On("GET /api/v1/me/profile", HttpStatusCode.OK, profile);
        // The PUT echoes the request body, so the returned nickname shows what the client sent
        // after trimming.
        server.On("PUT /api/v1/me/profile", (_, body) => ReplyHandler.Json(HttpStatusCode.OK, body!));

        var loaded = await session.GetUserPresentationAsync(UserId);
        Assert.Equal("阿狸", loaded.Nickname);
        // A successful read is cached as the same instance.
        Assert.Same(loaded, session.CachedUserPresentation);

        var saved = await session.SaveUserPresentationAsync(UserId, loaded with { Nickname = " 阿狸二号 " });
        Assert.Equal("阿狸二号", saved.Nickname);

        // A different user id is refused with profile_account_changed before any request. The GET
        // count of 1 shows that neither this call nor the save fetched the profile again.
        var other = await Assert.ThrowsAsync<ProductAccountException>(() => session.GetUserPresentationAsync("someone-else"));
        Assert.Equal("profile_account_changed", other.Code);
        Assert.Equal(1, server.Count("GET /api/v1/me/profile"));
    }

    [Fact]
    public async Task Saving_a_nickname_with_a_blocked_term_is_refused_before_sending()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        // The blocked-term check runs on the client; the count below shows no PUT was sent.
        var draft = UserPresentationProfile.Empty with { Nickname = "外挂大师" };

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.SaveUserPresentationAsync(UserId, draft));

        Assert.Equal("profile_invalid", error.Code);
        Assert.Contains("不允许使用的内容", error.Message);
        Assert.Equal(0, server.Count("PUT /api/v1/me/profile"));
    }

    [Fact]
    public async Task Season_progress_is_read_and_a_conflict_comes_back_as_a_result()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        server.On("GET /api/v1/me/season-progress", HttpStatusCode.OK,
            $$"""{"catalog_id":"s1","catalog_revision":"r1","user_id":"{{UserId}}","items":[{"task_id":"t1","goal_id":"g1","completed":true,"revision":3}]}""");
        // A 409 whose code is progress_conflict carries the server's current items at revision 4
        // and must come back as a result, not an exception.
        server.On("POST /api/v1/me/season-progress/operations", HttpStatusCode.Conflict,
            $$"""{"catalog_id":"s1","catalog_revision":"r1","user_id":"{{UserId}}","operation_id":"op-1","items":[{"task_id":"t1","goal_id":"g1","completed":true,"revision":4}],"error":{"code":"progress_conflict","message":"stale"} }""");

        var progress = await session.GetSeasonProgressAsync(UserId, "s1", CancellationToken.None);
        var result = await session.WriteSeasonProgressAsync(UserId,
            new SeasonProgressWrite("s1", "r1", "op-1", [new SeasonGoalChange("t1", "g1", false, 3)]), CancellationToken.None);

        Assert.Equal(3, progress.Items.Single().Revision);
        Assert.Equal("progress_conflict", result.Error!.Code);
        Assert.Equal(4, result.Items.Single().Revision);
        // The catalog id is sent as a query parameter.
        Assert.Contains("catalog_id=s1", server.Requests.Single(r => r.Route == "GET /api/v1/me/season-progress").Request.RequestUri!.Query);
    }

    [Fact]
    public async Task Season_progress_conflict_with_another_code_throws()
    {
        var (session, server, _) = SignedInServer();
        await session.LoginAsync("alice", "secret-pass");
        // Any other 409 code is thrown, keeping both the code and the Conflict status.
        server.On("POST /api/v1/me/season-progress/operations", HttpStatusCode.Conflict, """{"error":{"code":"catalog_changed","message":"x"}}""");

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.WriteSeasonProgressAsync(UserId,
            new SeasonProgressWrite("s1", "r1", "op-1", []), CancellationToken.None));

        Assert.Equal("catalog_changed", error.Code);
        Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
    }
}
