/*
 * Parses strict SemVer 2.0.0 strings into BigInteger major, minor and patch numbers plus optional
 * prerelease identifiers, and orders them by SemVer precedence. IsValid, Compare and IsAtLeast all
 * go through TryParse, but Compare throws FormatException where TryParse would return false. Build
 * metadata is matched by the pattern but not kept, so it never affects ordering.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace BrineVel.Auth;

public sealed partial class SemanticVersion : IComparable<SemanticVersion>
{
    private readonly BigInteger _major;
    private readonly BigInteger _minor;
    private readonly BigInteger _patch;
    private readonly IReadOnlyList<string> _prerelease;
    private SemanticVersion(BigInteger major, BigInteger minor, BigInteger patch, string[] prerelease) => (_major, _minor, _patch, _prerelease) = (major, minor, patch, prerelease);
    public BigInteger Major => _major; public BigInteger Minor => _minor; public BigInteger Patch => _patch; public IReadOnlyList<string> Prerelease => _prerelease;
    public static bool IsValid(string value) => TryParse(value, out _);
    public static bool TryParse(string value, out SemanticVersion version)
    {
        version = null!;
        if (string.IsNullOrEmpty(value) || value.Length > 80) return false;
        var match = Pattern().Match(value); if (!match.Success) return false;
        // Prerelease stays null when there is no hyphen part, and CompareTo reads null as a
        // release.
        var prerelease = match.Groups[4].Success ? match.Groups[4].Value.Split('.') : null;
        // The pattern accepts any run of digits as an identifier, so numeric identifiers with a
        // leading zero such as "01" are rejected here, while "0" and "0a" pass.
        if (prerelease is not null && prerelease.Any(a => a.Length > 1 && a[0] == '0' && a.All(char.IsAsciiDigit))) return false;
        version = new(BigInteger.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), BigInteger.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), BigInteger.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture), prerelease!);
        return true;
    }
    public static int Compare(string left, string right) => TryParse(left, out var a) && TryParse(right, out var b) ? a.CompareTo(b) : throw new FormatException("版本必须符合严格 SemVer 2.0.0。");
    public static bool IsAtLeast(string value, string minimum) => Compare(value, minimum) >= 0;
    public int CompareTo(SemanticVersion other)
    {
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major); if (c != 0) return c;
        c = Minor.CompareTo(other.Minor); if (c != 0) return c;
        c = Patch.CompareTo(other.Patch); if (c != 0) return c;
        // A release outranks a prerelease with the same numbers: 1.0.0 against 1.0.0-rc gives 1,
        // the reverse gives -1, and two releases give 0.
        if (Prerelease is null || other.Prerelease is null) return Prerelease is null ? other.Prerelease is null ? 0 : 1 : -1;
        for (var i = 0; i < Math.Min(Prerelease.Count, other.Prerelease.Count); i++)
        {
            var left = Prerelease[i]; var right = other.Prerelease[i];
            if (string.Equals(left, right, StringComparison.Ordinal)) continue;
            var ln = left.All(char.IsAsciiDigit); var rn = right.All(char.IsAsciiDigit);
            // All-digit identifiers compare as numbers, so 2 sorts before 10, where ordinal text
            // would put 10 first.
            if (ln && rn) return BigInteger.Parse(left, CultureInfo.InvariantCulture).CompareTo(BigInteger.Parse(right, CultureInfo.InvariantCulture));
            if (ln != rn) return ln ? -1 : 1;
            return string.CompareOrdinal(left, right);
        }
        // When every shared identifier is equal, the longer list ranks higher, so alpha sorts
        // before alpha.1.
        return Prerelease.Count.CompareTo(other.Prerelease.Count);
    }
    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*))?(?:\\+[0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
