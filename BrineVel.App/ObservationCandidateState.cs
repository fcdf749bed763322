/*
 * Builds the state directory for one observation candidate instance under the local application
 * data folder, and throws when the instance name is missing or malformed.
 */
namespace BrineVel.App;

using System.Text.RegularExpressions;

/// <summary>Resolves the one state store used by one installed observation candidate.</summary>
internal static class ObservationCandidateState
{
    internal const string InstanceVariable = "BRINEVEL_OBSERVATION_CANDIDATE_INSTANCE";

    internal static string Resolve(string localAppData, string? instance)
    {
        // Accepts 1 to 64 lowercase letters and digits in hyphen-joined runs: "beta-2" passes,
        // while "Beta", "a--b" and "-a" throw.
        if (instance is null
            || instance.Length is < 1 or > 64
            || !Regex.IsMatch(instance, @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z"))
        {
            throw new InvalidOperationException(
                "内部观察候选需要独立实例名，禁止使用已安装客户端的状态目录。");
        }

        return Path.Combine(
            Path.GetFullPath(localAppData),
            "BrineVel",
            "observability-candidate-state",
            instance);
    }
}
