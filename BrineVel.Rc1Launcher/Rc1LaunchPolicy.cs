/*
 * Checks the main executable's path, then launches it directly from its own folder with a fixed
 * test profile and staging origin set in its environment, and passes on the acceptance flag when
 * asked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BrineVel.Rc1Launcher;

public static class Rc1LaunchPolicy
{
    public const string ProfileName = "auth-model-int-v105-rc1";
    public const string StagingOrigin = "https://staging-api.companion.example/";
    public const string MainExecutableName = "BrineVel.App.exe";
    public const string AcceptanceArgument = "--rc1-acceptance-wait-game";
    private const string ModelEnvironmentPrefix = "BRINEVEL_AUTH_MODEL_";

    public static ProcessStartInfo CreateStartInfo(string applicationPath, bool acceptanceWaitGame = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        var executablePath = Path.GetFullPath(applicationPath);
        // The file name is compared without regard to case, so a wrongly named or missing file
        // throws before any start information is built.
        if (!string.Equals(Path.GetFileName(executablePath), MainExecutableName, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(executablePath))
        {
            throw new FileNotFoundException("RC1 主程序不存在或身份不正确。", executablePath);
        }

        var startInfo = new ProcessStartInfo(executablePath)
        {
            WorkingDirectory = Path.GetDirectoryName(executablePath)!,
            UseShellExecute = false,
        };
        // Any variable with the model prefix inherited from this process is removed first, so only
        // the two values set below reach the child; ToArray copies the keys so the dictionary is
        // not changed while it is enumerated.
        foreach (var inheritedKey in startInfo.Environment.Keys
            .Where(key => key.StartsWith(ModelEnvironmentPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            startInfo.Environment.Remove(inheritedKey);
        }
        startInfo.Environment["BRINEVEL_AUTH_MODEL_TEST_PROFILE"] = ProfileName;
        startInfo.Environment["BRINEVEL_AUTH_MODEL_STAGING_ORIGIN"] = StagingOrigin;
        if (acceptanceWaitGame)
        {
            startInfo.ArgumentList.Add(AcceptanceArgument);
        }
        return startInfo;
    }
}
