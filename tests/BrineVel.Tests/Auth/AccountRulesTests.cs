/*
 * Covers account-side rules. RecognitionAuthorizer refuses in a fixed order based on the session
 * and a model licence snapshot. SemanticVersion compares versions and refuses non-strict ones.
 * StrictJson rejects duplicate keys and trailing content, and the API turns such a reply into
 * invalid_response. ServerTimeProvider syncs to a server clock without stepping backwards.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using BrineVel.Auth;
using Microsoft.Extensions.Time.Testing;
using static BrineVel.Tests.Auth.AuthData;

namespace BrineVel.Tests.Auth;

public sealed class AccountRulesTests
{
    [Theory]
    [InlineData(false, "active", "active", true, 1, "login_required")]
    [InlineData(true, "revoked", "revoked", true, 1, "device_revoked")]
    [InlineData(true, "revoked", "active", true, 1, "entitlement_required")]
    [InlineData(true, "active", "active", false, 1, "model_not_verified")]
    [InlineData(true, "active", "active", true, -1, "license_expired")]
    [InlineData(true, "active", "active", true, 1, null)]
    public async Task RecognitionAuthorizer_refuses_in_its_order(
        bool signedIn, string entitlementStatus, string deviceStatus, bool licenceVerified, int licenceHours, string? expected)
    {
        var (session, _, _) = SignedInServer(Me(entitlementStatus, deviceStatus: deviceStatus));
        // Skipping login leaves the session signed out, so the first row fails on its first check
        // before the entitlement or device is read.
        if (signedIn) await session.LoginAsync("alice", "secret-pass");
        // Only the licence-verified flag and the expiry vary. -1 hours puts the expiry in the
        // past, and the other flags stay true.
        var authorizer = new RecognitionAuthorizer(session, () => new ModelAuthorizationSnapshot(
            true, licenceVerified, true, true, DateTimeOffset.UtcNow.AddHours(licenceHours), "pkg-1"));

        // Each row trips one more check than the row before. The second row has both the device
        // and the entitlement revoked but reports device_revoked, so the device check comes before
        // the entitlement check.
        var decision = authorizer.Evaluate();

        Assert.Equal(expected, decision.Code);
        // A decision is allowed exactly when it carries no code.
        Assert.Equal(expected is null, decision.Allowed);
    }

    [Theory]
    [InlineData("1.0.0-rc.1", "1.0.0", -1)]
    [InlineData("1.0.0-alpha.10", "1.0.0-alpha.9", 1)]
    [InlineData("1.0.0-1", "1.0.0-a", -1)]
    [InlineData("1.0.0-a", "1.0.0-a.1", -1)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.0.0+build.7", "1.0.0", 0)]
    public void SemanticVersion_orders_by_semver_precedence(string left, string right, int expected)
    {
        // Compare may return any magnitude, so only its sign is checked. The rows show that
        // prerelease ranks below release, that alpha.10 ranks above alpha.9 because numeric parts
        // compare as numbers, that numeric ranks below alphanumeric, that fewer parts rank lower
        // when the rest are equal, and that +build metadata is ignored.
        Assert.Equal(expected, Math.Sign(SemanticVersion.Compare(left, right)));
    }

    [Theory]
    [InlineData("01.0.0")]
    [InlineData("1.0.0-01")]
    [InlineData("1.0")]
    public void SemanticVersion_refuses_non_strict_versions(string value)
    {
        // Leading zeros in a core or prerelease number, and a missing patch part, are invalid;
        // Compare throws FormatException on them instead of ordering them.
        Assert.False(SemanticVersion.IsValid(value));
        Assert.Throws<FormatException>(() => SemanticVersion.Compare(value, "1.0.0"));
    }

    [Theory]
    [InlineData("""{"a":1,"a":2}""")]
    [InlineData("""{"a":{"b":1,"b":1}}""")]
    [InlineData("""[{"x":1},{"y":1,"y":2}]""")]
    [InlineData("""{"a":1} {}""")]
    public void StrictJson_refuses_duplicate_keys_and_trailing_content(string json)
    {
        // ThrowsAny also accepts exception types derived from JsonException, so the exact type
        // thrown is not fixed.
        Assert.ThrowsAny<JsonException>(() => StrictJson.ValidateNoDuplicateProperties(Encoding.UTF8.GetBytes(json)));
    }

    [Fact]
    public async Task Api_refuses_a_reply_with_a_duplicate_key()
    {
        var (session, server, _) = SignedInServer();
        // Tokens() has a single opening brace, so the Replace inserts one extra access_token at
        // the front, giving the reply two.
        server.On("POST /api/v1/auth/login", HttpStatusCode.OK, Tokens().Replace("{", """{"access_token":"evil",""", StringComparison.Ordinal));

        var error = await Assert.ThrowsAsync<ProductAccountException>(() => session.LoginAsync("alice", "secret-pass"));

        Assert.Equal("invalid_response", error.Code);
    }

    [Fact]
    public void ServerTimeProvider_follows_the_server_and_never_runs_backwards()
    {
        var local = new FakeTimeProvider(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
        // The provider runs on the fake local clock, so Advance moves both the local time and the
        // server-derived time.
        var time = new ServerTimeProvider(local);
        var server = local.GetUtcNow().AddHours(1);

        // The request start and end timestamps are one second apart, and the server time is one
        // hour ahead of local.
        var started = local.GetTimestamp();
        local.Advance(TimeSpan.FromSeconds(1));
        Assert.True(time.TrySynchronize(server, started, local.GetTimestamp()));
        var synced = time.GetUtcNow();
        // The synced time lands within 3 seconds after the server time, allowing for the
        // one-second round trip.
        Assert.InRange(synced - server, TimeSpan.Zero, TimeSpan.FromSeconds(3));

        local.Advance(TimeSpan.FromSeconds(10));
        started = local.GetTimestamp();
        // The offered time is local now, about an hour behind the synced clock, and is refused;
        // the clock still moves forward by at least the 10 seconds advanced.
        Assert.False(time.TrySynchronize(local.GetUtcNow(), started, started));
        Assert.True(time.GetUtcNow() >= synced.AddSeconds(10));

        started = local.GetTimestamp();
        local.Advance(TimeSpan.FromMinutes(3));
        // A three-minute round trip offering a time five hours ahead is refused. The clock stays
        // near its earlier sync: about one second, 10 seconds and 3 minutes past the server time,
        // still under one hour.
        Assert.False(time.TrySynchronize(server.AddHours(5), started, local.GetTimestamp()));
        Assert.True(time.GetUtcNow() < server.AddHours(1));
    }
}
