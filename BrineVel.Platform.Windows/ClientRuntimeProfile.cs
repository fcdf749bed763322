using System.IO;
using System.Reflection;
using BrineVel.Auth;

namespace BrineVel.Platform.Windows;

/// <summary>
/// Which account service and local folder this client runs against. The RC1 launcher starts the
/// client with a test profile and its staging origin in BRINEVEL_AUTH_MODEL_TEST_PROFILE and
/// BRINEVEL_AUTH_MODEL_STAGING_ORIGIN; without a profile the client is the production one.
/// </summary>
public sealed record ClientRuntimeProfile(
    string ProfileName,
    bool IsTestProfile,
    Uri AccountServiceOrigin,
    string LocalRoot,
    string ClientVersion)
{
    internal const string TestProfileVariable = "BRINEVEL_AUTH_MODEL_TEST_PROFILE";
    internal const string StagingOriginVariable = "BRINEVEL_AUTH_MODEL_STAGING_ORIGIN";

    public static ClientRuntimeProfile Resolve() => Resolve(
        Environment.GetEnvironmentVariable,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// A test profile keeps its files apart, under profiles/&lt;name&gt; of the local root, and
    /// needs an absolute https staging origin; the staging origin alone changes nothing.
    /// </summary>
    internal static ClientRuntimeProfile Resolve(Func<string, string?> variable, string localAppData)
    {
        var localRoot = Path.Combine(localAppData, "BrineVel");
        var version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";
        var profile = variable(TestProfileVariable);
        if (string.IsNullOrWhiteSpace(profile))
        {
            return new("production", false, ProductAccountApi.ProductionOrigin, localRoot, version);
        }
        if (!Uri.TryCreate(variable(StagingOriginVariable), UriKind.Absolute, out var origin) ||
            origin.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("test_profile_staging_origin_invalid");
        }
        return new(profile, true, origin, Path.Combine(localRoot, "profiles", profile), version);
    }
}
