/*
 * Checks that a verified encrypted package holds exactly the expected artifacts: distinct,
 * well-formed ids matching the required count, manifest files split into fixed role counts, and
 * every size in range. IsValidSignedPackage builds on IsValidDescriptorSet, which checks each id
 * with IsSafeId.
 */
using BrineVel.Auth;

namespace BrineVel.App;

internal static class WindowsRuntimeArtifactSet
{
    internal static bool IsValidDescriptorSet(IEnumerable<string>? values, int requiredCount)
    {
        if (values is null || requiredCount <= 0) return false;
        var ids = values.ToArray();
        // Duplicates are compared case-sensitively, so "a" and "A" count as two distinct ids.
        return ids.Length == requiredCount &&
               ids.Distinct(StringComparer.Ordinal).Count() == requiredCount &&
               ids.All(IsSafeId);
    }

    internal static bool IsValidSignedPackage(
        VerifiedEncryptedPackage package,
        int requiredCount,
        long maximumPlaintextArtifactSizeBytes)
    {
        if (!IsValidDescriptorSet(package.ArtifactIds, requiredCount) ||
            package.Manifest.Files.Length != requiredCount)
            return false;

        var roleCounts = package.Manifest.Files
            .GroupBy(static file => file.Role, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.Count(), StringComparer.Ordinal);
        // The three roles must total 6 + 3 + 2 = 11 files, so any requiredCount other than 11
        // fails.
        return roleCounts.Count == 3 &&
               roleCounts.GetValueOrDefault("model") == 6 &&
               roleCounts.GetValueOrDefault("class_map") == 3 &&
               roleCounts.GetValueOrDefault("config") == 2 &&
               package.Manifest.Files.All(file =>
                   file.PlaintextSizeBytes > 0 &&
                   file.PlaintextSizeBytes <= maximumPlaintextArtifactSizeBytes);
    }

    /// <summary>
    /// The first character must be a letter or digit, which rejects ids such as ".x" or "-x".
    /// </summary>
    private static bool IsSafeId(string value)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Length <= 128 &&
           char.IsLetterOrDigit(value[0]) &&
           value.All(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_');
}
