/*
 * Decides whether a test-only model runtime may be activated by comparing the running
 * configuration, an approval record, a package descriptor and a verified package against pinned
 * constants held in this class. IsConfigurationAllowed forwards to IsConfigurationAllowedWithPins
 * with the built-in pin set; the pinned form accepts any TestRuntimeSigningPins, so another pin
 * set can be checked the same way. IsDescriptorAllowed and IsPackageAllowed repeat the package
 * comparisons at later stages, and each requires a non-null approval. All three use ExactArtifacts
 * for the artifact list, and no mutable state is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BrineVel.Auth;

namespace BrineVel.App;

internal static class TestRuntimeActivationGate
{
    /// <summary>
    /// Expected values that the approval, descriptor and package must match exactly. The hash
    /// strings are compared with ordinal equality against lowercase hex from Fingerprint, so they
    /// must stay lowercase.
    /// </summary>
    internal const string BackendCommit = "3c355287140924f5898c4b704e15dd4afa319e8a";
    internal const string StagingOrigin = "https://staging-api.vendor.example/";
    internal const string PackageId = "brinevel-windows-runtime-v85n-full-001";
    internal const string PackageVersion = "1.0.0";
    internal const string ModelVersion = "v85n";
    internal const long PackageSizeBytes = 45_207_790;
    internal const string PackageSha256 = "c48bc8f597f5c4af0015442e70cab8cb2e580e5e84b13d6c0bc5255fac4cc203";
    internal const string PackageSigningKeyId = "testonly-sign-mac-full-pack-int-001-20260914";
    internal const string PackageSigningKeySha256 = "5e91bf168c81a5772538d7b6881d6e9be34a667f5f01612d08daff9da6a3b2a2";
    internal const string PackageSigningKeyPemSha256 = "776e923364446945d0ac7379fb1a5c7d664cbf0ffb937491335ed73778e4c893";
    internal const string LicenseSigningKeyId = "testonly-license-auth-staging-20260914";
    internal const string LicenseSigningKeySha256 = "260b34fe06ba934280d318cddc71c48b2233f1e41c5b36de947ac5c792a92f24";

    /// <summary>
    /// ExactArtifacts compares against this list as an unordered set, and the input must also have
    /// the same count, eleven.
    /// </summary>
    internal static readonly string[] ArtifactIds =
    [
        "general-cls-v85n", "general-cls-v85n-onnx-dynamic", "rapidocr-mobile-cls", "rapidocr-ppocrv4-det",
        "rapidocr-ppocrv4-rec", "rapidocr-runtime-config-1.4.4", "target-cls-full",
        "target-cls-full-onnx-dynamic", "ui-detector-v2", "ui-detector-v2-onnx-dynamic",
        "windows-recognition-runtime-v85n-map-v1"
    ];

    internal static bool IsConfigurationAllowed(
        bool isTestProfile,
        string profileName,
        Uri? serviceOrigin,
        string clientVersion,
        ModelDeliveryEndpoints? endpoints,
        ModelTrustConfiguration trust,
        IReadOnlyDictionary<string, byte[]> packageKeys,
        IReadOnlyDictionary<string, byte[]> licenseKeys)
    {
        // Supplies the built-in pins, so the approval must name exactly the key IDs and
        // fingerprints pinned above.
        return IsConfigurationAllowedWithPins(
            isTestProfile,
            profileName,
            serviceOrigin,
            clientVersion,
            endpoints,
            trust,
            packageKeys,
            licenseKeys,
            CurrentSigningPins);
    }

    internal static bool IsConfigurationAllowedWithPins(
        bool isTestProfile,
        string profileName,
        Uri? serviceOrigin,
        string clientVersion,
        ModelDeliveryEndpoints? endpoints,
        ModelTrustConfiguration trust,
        IReadOnlyDictionary<string, byte[]> packageKeys,
        IReadOnlyDictionary<string, byte[]> licenseKeys,
        TestRuntimeSigningPins pins)
    {
        // The key lookups run before the checks so that their out values can be tested within the
        // single condition below. When the approval is null, the lookups use an empty key and
        // their results are ignored, because a null approval returns false.
        TestRuntimeActivationApproval? a = trust.TestRuntimeApproval;
        var packageKeyPresent = packageKeys.TryGetValue(a?.PackageSigningKeyId ?? string.Empty, out byte[]? package);
        var licenseKeyPresent = licenseKeys.TryGetValue(a?.LicenseSigningKeyId ?? string.Empty, out byte[]? license);
        // Any one mismatch returns false. Every pin must be non-blank. The profile, origin, client
        // version and endpoints must match exactly. Each dictionary must hold exactly one 32-byte
        // key, and it must be the one the approval names. The package and license keys must differ
        // in ID, fingerprint and bytes. The null-forgiving uses are reached only after the
        // presence checks have passed, through short-circuit evaluation. The PEM fingerprint is
        // only compared with its pin and is never computed here.
        if (string.IsNullOrWhiteSpace(pins.PackageSigningKeyId) ||
            string.IsNullOrWhiteSpace(pins.PackageSigningKeySha256) ||
            string.IsNullOrWhiteSpace(pins.PackageSigningKeyPemSha256) ||
            string.IsNullOrWhiteSpace(pins.LicenseSigningKeyId) ||
            string.IsNullOrWhiteSpace(pins.LicenseSigningKeySha256) ||
            !isTestProfile || string.IsNullOrWhiteSpace(profileName) || !profileName.StartsWith("auth-model-int-", StringComparison.Ordinal) ||
            serviceOrigin?.AbsoluteUri != StagingOrigin || clientVersion != "1.0.4-internal.1" || endpoints is null ||
            endpoints.CurrentPackagePath != ProductAccountApi.BackendModelDeliveryEndpoints.CurrentPackagePath ||
            endpoints.DownloadTicketPathTemplate != ProductAccountApi.BackendModelDeliveryEndpoints.DownloadTicketPathTemplate ||
            trust.SchemaVersion != 2 || a is null ||
            trust.GeneralClassifierArtifactId != "general-cls-v85n-onnx-dynamic" ||
            a.BackendCommit != BackendCommit || a.StagingOrigin != StagingOrigin || a.PackageId != PackageId ||
            a.PackageVersion != PackageVersion || a.ModelVersion != ModelVersion || a.ObjectSizeBytes != PackageSizeBytes ||
            a.ObjectSha256 != PackageSha256 || !ExactArtifacts(a.ArtifactIds) ||
            a.PackageSigningKeyId != pins.PackageSigningKeyId || a.PackageSigningKeySha256 != pins.PackageSigningKeySha256 ||
            a.PackageSigningKeyPemSha256 != pins.PackageSigningKeyPemSha256 ||
            a.LicenseSigningKeyId != pins.LicenseSigningKeyId || a.LicenseSigningKeySha256 != pins.LicenseSigningKeySha256 ||
            packageKeys.Count != 1 || licenseKeys.Count != 1 || !packageKeyPresent || !licenseKeyPresent ||
            package!.Length != 32 || license!.Length != 32 ||
            a.PackageSigningKeyId == a.LicenseSigningKeyId || a.PackageSigningKeySha256 == a.LicenseSigningKeySha256 ||
            package.AsSpan().SequenceEqual(license))
            return false;
        // The approval fields already equal the pins, so hashing the actual key bytes here ties
        // the supplied keys to the pinned fingerprints.
        return Fingerprint(package) == a.PackageSigningKeySha256 && Fingerprint(license) == a.LicenseSigningKeySha256;
    }

    private static readonly TestRuntimeSigningPins CurrentSigningPins = new(
        PackageSigningKeyId,
        PackageSigningKeySha256,
        PackageSigningKeyPemSha256,
        LicenseSigningKeyId,
        LicenseSigningKeySha256);

    /// <summary>
    /// Only the approval's presence is checked here. The descriptor must be on the internal channel
    /// and match every pinned package field.
    /// </summary>
    internal static bool IsDescriptorAllowed(ModelPackageDescriptor descriptor, TestRuntimeActivationApproval? approval)
        => approval is not null &&
           descriptor.Channel == "internal" && descriptor.PackageId == PackageId && descriptor.PackageVersion == PackageVersion &&
           descriptor.ModelVersion == ModelVersion && descriptor.SizeBytes == PackageSizeBytes &&
           descriptor.Sha256 == PackageSha256 && ExactArtifacts(descriptor.ArtifactIds);

    /// <summary>
    /// The manifest's signing key ID must equal the approval's package key ID. The size is read
    /// from the file on disk, and FileInfo.Length throws if the file does not exist.
    /// </summary>
    internal static bool IsPackageAllowed(VerifiedEncryptedPackage package, TestRuntimeActivationApproval? approval)
        => approval is not null &&
           package.Manifest.PackageId == PackageId && package.Manifest.PackageVersion == PackageVersion &&
           package.Manifest.ModelVersion == ModelVersion && package.Manifest.SigningKeyId == approval.PackageSigningKeyId &&
           package.PackageSha256 == PackageSha256 && new FileInfo(package.PackagePath).Length == PackageSizeBytes &&
           ExactArtifacts(package.ArtifactIds);

    /// <summary>
    /// The count check catches duplicates that a set comparison alone would miss. For example,
    /// twelve IDs in which one is repeated form the right set but fail on length 12 versus 11.
    /// Eleven IDs with one repeated and one missing pass the length test but fail SetEquals.
    /// </summary>
    private static bool ExactArtifacts(IEnumerable<string>? values)
    {
        if (values is null) return false;
        var actual = values.ToArray();
        return actual.Length == ArtifactIds.Length && actual.ToHashSet(StringComparer.Ordinal).SetEquals(ArtifactIds);
    }

    /// <summary>
    /// Returns the SHA-256 of the raw key bytes as 64 lowercase hex characters, the form in which
    /// the pins are stored.
    /// </summary>
    private static string Fingerprint(byte[] key)
        => SHA256.HashData(key).ToArray() is var d ? Convert.ToHexString(d).ToLowerInvariant() : string.Empty;
}
