/*
 * Tests how the runtime profile is chosen from environment variables. A test profile must come
 * with an https staging origin, and its data goes into a folder of its own. Without a test profile
 * the staging origin is ignored and production settings apply.
 */
using BrineVel.Auth;
using BrineVel.Platform.Windows;

namespace BrineVel.Tests.PlatformWindows;

public sealed class ClientRuntimeProfileTests
{
    /// <summary>
    /// Builds a lookup that answers the two variables the profile reads and returns null for any
    /// other name.
    /// </summary>
    private static Func<string, string?> Variables(string? profile, string? origin) => name => name switch
    {
        "BRINEVEL_AUTH_MODEL_TEST_PROFILE" => profile,
        "BRINEVEL_AUTH_MODEL_STAGING_ORIGIN" => origin,
        _ => null
    };

    [Fact]
    public void LauncherTestProfileRunsAgainstStagingInItsOwnFolder()
    {
        var profile = ClientRuntimeProfile.Resolve(
            Variables("auth-model-int-v105-rc1", "https://staging-api.companion.example/"), "/local");

        Assert.True(profile.IsTestProfile);
        Assert.Equal(new Uri("https://staging-api.companion.example/"), profile.AccountServiceOrigin);
        // The test profile's data lives under profiles/<profile name> beneath the product folder,
        // kept apart from the normal root.
        Assert.Equal(Path.Combine("/local", "BrineVel", "profiles", "auth-model-int-v105-rc1"), profile.LocalRoot);
    }

    [Fact]
    public void WithoutAProfileTheStagingOriginIsIgnored()
    {
        var profile = ClientRuntimeProfile.Resolve(Variables(null, "https://staging-api.companion.example/"), "/local");

        Assert.False(profile.IsTestProfile);
        Assert.Equal(ProductAccountApi.ProductionOrigin, profile.AccountServiceOrigin);
        Assert.Equal(Path.Combine("/local", "BrineVel"), profile.LocalRoot);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("http://staging-api.companion.example/")]
    [InlineData("staging-api.companion.example")]
    public void TestProfileWithoutAnHttpsOriginIsRefused(string? origin)
    {
        // A missing origin, a plain http origin and a bare host name are all refused.
        Assert.Throws<InvalidOperationException>(() =>
            ClientRuntimeProfile.Resolve(Variables("auth-model-int-v105-rc1", origin), "/local"));
    }
}
