/*
 * Decides whether the production model runtime may be activated by checking the running
 * configuration, a trust approval record and the loaded signing keys against values fixed in this
 * class. IsConfigurationAllowed is the entry check. It requires the production profile, origin,
 * client version and delivery endpoints, then an approval whose identity, key ids and fingerprints
 * match the constants, and finally exactly one package key and one license key, each 32 bytes
 * long, whose SHA-256 fingerprints equal the approved ones. IsDescriptorAllowed and
 * IsPackageAllowed then apply that approval's channel, contract versions, size caps and artifact
 * count to a package descriptor and to a verified package file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BrineVel.Auth;

namespace BrineVel.App;

internal static class ProductionRuntimeActivationGate
{
    /// <summary>
    /// The channel an approval must name. IsApprovalIdentityAllowed pins approval.Channel to this
    /// value, and descriptors are compared against approval.Channel.
    /// </summary>
    internal const string Channel = "internal";
    internal const string PackageSigningKeyId = "model-package-prod-ed25519-20260915-01";
    internal const string PackageSigningKeySha256 = "0e53e21006f58e58b58241c2ebfee4d256f92d1e5fe34c428397d6af4d832aa4";
    internal const string LicenseSigningKeyId = "model-license-prod-ed25519-20260915-01";
    internal const string LicenseSigningKeySha256 = "31c070c7e8c3b0d1aa3f9a4845f65647b0163f0cd2dc4b1921282489157b195d";

    /// <summary>
    /// The first failing condition returns false. `approval is null` is tested before any approval
    /// member is read. The key lookups come last, so packageKey and licenseKey are assigned only
    /// when every earlier condition has passed, and the final line can use them.
    /// </summary>
    internal static bool IsConfigurationAllowed(
        bool isTestProfile, string profileName, Uri serviceOrigin, string clientVersion, ModelDeliveryEndpoints endpoints,
        ModelTrustConfiguration trust, IReadOnlyDictionary<string, byte[]> packageKeys, IReadOnlyDictionary<string, byte[]> licenseKeys)
    {
        var approval = trust.ProductionRuntimeApproval;
        if (isTestProfile || profileName != "production" || serviceOrigin?.AbsoluteUri != ProductAccountApi.ProductionOrigin.AbsoluteUri ||
            clientVersion != "1.3.6" || endpoints is null ||
            endpoints.CurrentPackagePath != ProductAccountApi.BackendModelDeliveryEndpoints.CurrentPackagePath ||
            endpoints.DownloadTicketPathTemplate != ProductAccountApi.BackendModelDeliveryEndpoints.DownloadTicketPathTemplate ||
            trust.SchemaVersion != 4 || approval is null || !IsApprovalIdentityAllowed(approval) ||
            approval.PackageSigningKeyId != PackageSigningKeyId || approval.PackageSigningKeySha256 != PackageSigningKeySha256 ||
            approval.LicenseSigningKeyId != LicenseSigningKeyId || approval.LicenseSigningKeySha256 != LicenseSigningKeySha256 ||
            string.IsNullOrWhiteSpace(approval.PackageSigningKeyId) || string.IsNullOrWhiteSpace(approval.LicenseSigningKeyId) ||
            approval.PackageSigningKeyId == approval.LicenseSigningKeyId || !IsSha256(approval.PackageSigningKeySha256) ||
            !IsSha256(approval.LicenseSigningKeySha256) || approval.PackageSigningKeySha256 == approval.LicenseSigningKeySha256 ||
            packageKeys.Count != 1 || licenseKeys.Count != 1 || !packageKeys.TryGetValue(approval.PackageSigningKeyId, out var packageKey) ||
            !licenseKeys.TryGetValue(approval.LicenseSigningKeyId, out var licenseKey) || packageKey.Length != 32 || licenseKey.Length != 32 ||
            packageKey.AsSpan().SequenceEqual(licenseKey))
            return false;
        // Fingerprint yields lowercase hex, so plain string equality with the approval's lowercase
        // values is exact.
        return Fingerprint(packageKey) == approval.PackageSigningKeySha256 && Fingerprint(licenseKey) == approval.LicenseSigningKeySha256;
    }

    /// <summary>
    /// Unlike IsConfigurationAllowed, this check accepts a null approval and returns false. The
    /// descriptor's size must lie in 1..MaximumObjectSizeBytes.
    /// </summary>
    internal static bool IsDescriptorAllowed(ModelPackageDescriptor descriptor, ProductionRuntimeActivationApproval approval) =>
        approval is not null && descriptor.Channel == approval.Channel && IsSafeId(descriptor.PackageId) &&
        SemanticVersion.IsValid(descriptor.PackageVersion) && IsSafeId(descriptor.ModelVersion) &&
        SemanticVersion.IsValid(descriptor.MinimumClientVersion) && descriptor.SizeBytes > 0 && descriptor.SizeBytes <= approval.MaximumObjectSizeBytes &&
        IsSha256(descriptor.Sha256) && WindowsRuntimeArtifactSet.IsValidDescriptorSet(descriptor.ArtifactIds, approval.RequiredArtifactCount);

    /// <summary>
    /// FileInfo.Length reads the file on disk at PackagePath. A zero-length file fails the `&gt; 0`
    /// pattern, and a missing file throws, because nothing here catches the exception.
    /// </summary>
    internal static bool IsPackageAllowed(VerifiedEncryptedPackage package, ProductionRuntimeActivationApproval approval) =>
        approval is not null && package.Manifest.SigningKeyId == approval.PackageSigningKeyId &&
        package.Manifest.Compatibility.ModelContractVersion == approval.ModelContractVersion &&
        package.Manifest.Compatibility.InputContractVersion == approval.InputContractVersion &&
        package.Manifest.Compatibility.OutputContractVersion == approval.OutputContractVersion &&
        new FileInfo(package.PackagePath).Length is > 0 and var packageSize && packageSize <= approval.MaximumObjectSizeBytes &&
        WindowsRuntimeArtifactSet.IsValidSignedPackage(package, approval.RequiredArtifactCount, approval.MaximumPlaintextArtifactSizeBytes);

    /// <summary>
    /// Both size caps must be positive and no larger than their fixed limits. The plaintext limit,
    /// 1_073_741_824, is 1 GiB.
    /// </summary>
    private static bool IsApprovalIdentityAllowed(ProductionRuntimeActivationApproval approval) =>
        approval.ServiceOrigin == ProductAccountApi.ProductionOrigin.AbsoluteUri && approval.Channel == Channel &&
        approval.ModelContractVersion == "windows-recognition-runtime-v1" &&
        approval.InputContractVersion == "windows-recognition-inputs-v1" &&
        approval.OutputContractVersion == "windows-recognition-outputs-v1" && approval.RequiredArtifactCount == 11 &&
        approval.MaximumObjectSizeBytes is > 0 and <= 2_152_726_528 &&
        approval.MaximumPlaintextArtifactSizeBytes is > 0 and <= 1_073_741_824;

    /// <summary>
    /// Exactly 64 lowercase hex characters are required. An uppercase "A" fails, which is why
    /// Fingerprint lowercases its output.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));

    /// <summary>
    /// An id must start with a letter or digit and then contain only letters, digits, '-', '.' or
    /// '_', with at most 128 characters. For example, "model-1.2" passes and ".hidden" fails.
    /// char.IsLetterOrDigit also accepts non-ASCII letters.
    /// </summary>
    private static bool IsSafeId(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && char.IsLetterOrDigit(value[0]) &&
        value.All(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_');

    private static string Fingerprint(byte[] key) => Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
}
