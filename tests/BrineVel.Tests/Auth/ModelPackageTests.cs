/*
 * Tests the encrypted model path with keys made by PackageTestData. A signed ZIP package is
 * verified, and a device-bound licence capsule is verified to give back the RSA-wrapped data key.
 * Artifacts are decrypted with that key, and an activation store swaps packages only after a probe
 * passes. xUnit builds a new instance for each test, so each test writes its packages into its own
 * temporary directory, which Dispose deletes. The Verifier property builds a new verifier on every
 * read.
 */
using System.Security.Cryptography;
using BrineVel.Auth;

namespace BrineVel.Tests.Auth;

public sealed class ModelPackageTests : IDisposable
{
    /// <summary>
    /// One directory per test instance, so package files and the "active" store never leak between
    /// tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brinevel-auth-").FullName;
    private readonly PackageTestData _data = new();
    /// <summary>
    /// Client version "1.2.0" is at or above the minimum_client_version "1.0.0" that
    /// PackageTestData writes into every manifest.
    /// </summary>
    private EncryptedModelPackageVerifier Verifier => new(_data.PackageKeys, "1.2.0");

    /// <summary>
    /// Recursive delete also removes the activation store's snapshots under _root/active.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void VerifyZip_accepts_a_well_formed_signed_package()
    {
        var path = _data.WritePackage(_root);

        var package = Verifier.VerifyZip(path);

        Assert.Equal("pkg-1", package.Manifest.PackageId);
        Assert.Equal(2, package.Manifest.Compatibility.ClassCount);
        Assert.Equal(PackageTestData.ArtifactIds, package.ArtifactIds);
        // PackageSha256 must be the lowercase hex SHA-256 of the whole ZIP file, not of the
        // manifest alone.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), package.PackageSha256);
    }

    /// <summary>
    /// "manifest" edits bytes after signing, "ciphertext" flips a payload byte after its hash was
    /// recorded, and "manifest_only" writes no signature or payload entries.
    /// </summary>
    [Theory]
    [InlineData("manifest")]
    [InlineData("ciphertext")]
    [InlineData("manifest_only")]
    public void VerifyZip_refuses_a_tampered_package(string tamper)
    {
        var path = _data.WritePackage(_root, tamper: tamper);

        // All three faults must surface from VerifyZip as CryptographicException, so a changed
        // payload is caught at verification and not later at decryption.
        Assert.Throws<CryptographicException>(() => Verifier.VerifyZip(path));
    }

    [Fact]
    public void LicenseCapsuleVerifier_accepts_a_bound_capsule_and_returns_the_wrapped_key()
    {
        var now = DateTimeOffset.UtcNow;

        // Issued one minute ago with a 72-hour lifetime, which the verifier accepts; the refusal
        // test shows that 73 hours is refused.
        var verified = new LicenseCapsuleVerifier(_data.LicenseKeys).Verify(_data.License(now.AddMinutes(-1), TimeSpan.FromHours(72)), _data.Context(now));

        // Decrypting WrappedDek with the device's private RSA key must give back the package DEK,
        // which shows the capsule carries the key wrapped for this device.
        Assert.Equal(_data.Dek, _data.DeviceKey.Decrypt(verified.WrappedDek, RSAEncryptionPadding.OaepSHA256));
        Assert.Equal("pkg-1", verified.Payload.PackageId);
    }

    [Theory]
    [InlineData("wrong_device")]
    [InlineData("expired")]
    [InlineData("bad_signature")]
    [InlineData("too_long")]
    public void LicenseCapsuleVerifier_refuses(string fault)
    {
        var now = DateTimeOffset.UtcNow;
        // "expired" is issued 3 h ago with a 2 h lifetime, so it ran out an hour ago. "too_long"
        // is current but asks for 73 h. The other faults use a valid 1 h lifetime.
        var capsule = _data.License(fault == "expired" ? now.AddHours(-3) : now.AddMinutes(-1),
            fault switch { "expired" => TimeSpan.FromHours(2), "too_long" => TimeSpan.FromHours(73), _ => TimeSpan.FromHours(1) });
        // Changing ModelVersion after signing breaks the signature. The context below gets the
        // same value, so the signature is the only mismatch.
        if (fault == "bad_signature") capsule = capsule with { ModelVersion = "m2" };
        // The capsule stays bound to dev-1, so "wrong_device" changes only the caller's device id.
        var context = _data.Context(now, fault == "wrong_device" ? "dev-2" : "dev-1");
        if (fault == "bad_signature") context = context with { ModelVersion = "m2" };

        Assert.Throws<CryptographicException>(() => new LicenseCapsuleVerifier(_data.LicenseKeys).Verify(capsule, context));
    }

    [Fact]
    public void Unlock_decrypts_every_artifact_of_a_verified_package_with_the_licensed_key()
    {
        var package = Verifier.VerifyZip(_data.WritePackage(_root));
        var license = new LicenseCapsuleVerifier(_data.LicenseKeys).Verify(_data.License(DateTimeOffset.UtcNow.AddMinutes(-1), TimeSpan.FromHours(1)), _data.Context(DateTimeOffset.UtcNow));
        // DeviceKeyService (Windows CNG) does this unwrap in ModelUnlockService.Unlock; here the test's own RSA key does it.
        var dek = _data.DeviceKey.Decrypt(license.WrappedDek, RSAEncryptionPadding.OaepSHA256);
        using var zip = System.IO.Compression.ZipFile.OpenRead(package.PackagePath);

        foreach (var file in package.Manifest.Files)
        {
            // Bounded caps the read at the manifest's declared ciphertext size; the string
            // argument is a label passed through as is.
            var ciphertext = EncryptedModelPackageVerifier.Bounded(zip.GetEntry(file.CiphertextPath)!, (int)file.CiphertextSizeBytes, "密文");
            // Each artifact must decrypt to exactly the plaintext stored under its artifact id.
            Assert.Equal(_data.Plaintexts[file.ArtifactId], ModelUnlockService.DecryptFile(package.Manifest, file, ciphertext, dek));
        }
    }

    [Fact]
    public void Unlock_refuses_an_artifact_whose_aad_fields_changed()
    {
        var package = Verifier.VerifyZip(_data.WritePackage(_root));
        var file = package.Manifest.Files[0];
        using var zip = System.IO.Compression.ZipFile.OpenRead(package.PackagePath);
        var ciphertext = EncryptedModelPackageVerifier.Bounded(zip.GetEntry(file.CiphertextPath)!, (int)file.CiphertextSizeBytes, "密文");

        Assert.Throws<CryptographicException>(() =>
            ModelUnlockService.DecryptFile(package.Manifest with { PackageVersion = "9.9.9" }, file, ciphertext, _data.Dek));
    }

    [Fact]
    public async Task Activation_store_activates_rolls_back_and_keeps_a_last_known_good()
    {
        var store = new EncryptedModelActivationStore(Path.Combine(_root, "active"));
        var probed = new List<string>();
        // Records the version of every candidate the store probes, in call order.
        Task Probe(VerifiedEncryptedPackage candidate, CancellationToken _) { probed.Add(candidate.Manifest.PackageVersion); return Task.CompletedTask; }
        var first = await store.ActivateAsync(_data.WritePackage(_root, "1.0.0"), Verifier, Probe);
        var update = _data.WritePackage(_root, "1.1.0");
        var second = await store.ActivateAsync(update, Verifier, Probe);
        // Activating the same package again must not make it its own rollback target.
        await store.ActivateAsync(update, Verifier, Probe);

        var state = store.ReadState();
        Assert.Equal(Path.GetFileName(second.PackagePath), state.Active);
        Assert.Equal(Path.GetFileName(first.PackagePath), state.Previous);
        Assert.Equal("1.0.0", store.ResolveLastKnownGood(Verifier)!.Manifest.PackageVersion);

        var restored = await store.RollbackAsync(Verifier, Probe);
        Assert.Equal("1.0.0", restored.Manifest.PackageVersion);
        Assert.Equal("1.0.0", store.ResolveActive(Verifier)!.Manifest.PackageVersion);
        // 1.0.0 is probed on the first activation and 1.1.0 on both later activations. 1.0.0 is
        // probed again on rollback, so re-activating and rolling back both go through the probe.
        Assert.Equal(["1.0.0", "1.1.0", "1.1.0", "1.0.0"], probed);
    }

    [Fact]
    public async Task Activation_store_does_not_activate_a_package_that_fails_its_probe()
    {
        var store = new EncryptedModelActivationStore(Path.Combine(_root, "active"));

        // The probe's own exception must reach the caller unchanged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ActivateAsync(_data.WritePackage(_root), Verifier,
            (_, _) => throw new InvalidOperationException("probe failed")));

        // A failed probe must leave no Active entry and no snapshot copy behind.
        Assert.Null(store.ReadState().Active);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "active", "snapshots")));
    }
}
