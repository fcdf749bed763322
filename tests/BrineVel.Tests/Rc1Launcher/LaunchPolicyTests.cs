/*
 * Checks that the launcher's start info sets the test profile and staging origin and drops an
 * inherited variable, and that it refuses an executable with any other name.
 */
using BrineVel.Rc1Launcher;

namespace BrineVel.Tests.Rc1Launcher;

public sealed class LaunchPolicyTests
{
    [Fact]
    public void StartInfoSetsTheTestProfileAndDropsInheritedModelSettings()
    {
        var root = Directory.CreateTempSubdirectory("brinevel-rc1-").FullName;
        var app = Path.Combine(root, Rc1LaunchPolicy.MainExecutableName);
        // The file is left empty: only its name and presence matter to `CreateStartInfo` here.
        File.WriteAllText(app, "");
        // A variable set in this process would normally pass to a child process, so its absence at
        // the assertion below shows the launcher removes it.
        Environment.SetEnvironmentVariable("BRINEVEL_AUTH_MODEL_INHERITED", "1");
        try
        {
            var info = Rc1LaunchPolicy.CreateStartInfo(app, acceptanceWaitGame: true);
            Assert.Equal(Rc1LaunchPolicy.ProfileName, info.Environment["BRINEVEL_AUTH_MODEL_TEST_PROFILE"]);
            Assert.Equal(Rc1LaunchPolicy.StagingOrigin, info.Environment["BRINEVEL_AUTH_MODEL_STAGING_ORIGIN"]);
            Assert.False(info.Environment.ContainsKey("BRINEVEL_AUTH_MODEL_INHERITED"));
            // With `acceptanceWaitGame` set, the acceptance argument is the only argument.
            Assert.Equal([Rc1LaunchPolicy.AcceptanceArgument], info.ArgumentList);

            var other = Path.Combine(root, "Other.exe");
            File.WriteAllText(other, "");
            // The file exists, yet the call still throws, because its name is not the main
            // executable name.
            Assert.Throws<FileNotFoundException>(() => Rc1LaunchPolicy.CreateStartInfo(other));
        }
        finally
        {
            // Environment variables are process-wide, so passing null removes it again before
            // other tests run.
            Environment.SetEnvironmentVariable("BRINEVEL_AUTH_MODEL_INHERITED", null);
            Directory.Delete(root, recursive: true);
        }
    }
}
