using BrineVel.App;
using BrineVel.Auth;

namespace BrineVel.Tests.App;

public sealed class AccountActivationGateTests
{
    /// <summary>
    /// The defaults equal the pinned test constants. Each optional argument changes one field, so a
    /// refusal shows that field alone is checked.
    /// </summary>
    private static ModelPackageDescriptor TestDescriptor(string? packageId = null, string? sha256 = null, string[]? artifacts = null) => new(
        "internal", packageId ?? TestRuntimeActivationGate.PackageId, TestRuntimeActivationGate.PackageVersion,
        TestRuntimeActivationGate.ModelVersion, artifacts ?? TestRuntimeActivationGate.ArtifactIds, "1.0.0",
        TestRuntimeActivationGate.PackageSizeBytes, sha256 ?? TestRuntimeActivationGate.PackageSha256);

    private static TestRuntimeActivationApproval TestApproval() => new(
        TestRuntimeActivationGate.BackendCommit, TestRuntimeActivationGate.StagingOrigin, TestRuntimeActivationGate.PackageId,
        TestRuntimeActivationGate.PackageVersion, TestRuntimeActivationGate.ModelVersion, TestRuntimeActivationGate.PackageSizeBytes,
        TestRuntimeActivationGate.PackageSha256, TestRuntimeActivationGate.ArtifactIds, TestRuntimeActivationGate.PackageSigningKeyId,
        TestRuntimeActivationGate.PackageSigningKeySha256, TestRuntimeActivationGate.PackageSigningKeyPemSha256,
        TestRuntimeActivationGate.LicenseSigningKeyId, TestRuntimeActivationGate.LicenseSigningKeySha256);

    private static ProductionRuntimeActivationApproval ProductionApproval() => new(
        ProductAccountApi.ProductionOrigin.AbsoluteUri, ProductionRuntimeActivationGate.Channel, "windows-recognition-runtime-v1",
        "windows-recognition-inputs-v1", "windows-recognition-outputs-v1", 11, 2_000_000_000, 1_000_000_000,
        ProductionRuntimeActivationGate.PackageSigningKeyId, ProductionRuntimeActivationGate.PackageSigningKeySha256,
        ProductionRuntimeActivationGate.LicenseSigningKeyId, ProductionRuntimeActivationGate.LicenseSigningKeySha256);

    /// <summary>
    /// Produces count distinct ids, artifact-1 to artifact-count.
    /// </summary>
    private static string[] ProductionArtifacts(int count) => Enumerable.Range(1, count).Select(i => $"artifact-{i}").ToArray();

    [Fact]
    public void Test_gate_accepts_the_pinned_package_and_refuses_another()
    {
        Assert.True(TestRuntimeActivationGate.IsDescriptorAllowed(TestDescriptor(), TestApproval()));
        // With no approval, even the pinned descriptor is refused.
        Assert.False(TestRuntimeActivationGate.IsDescriptorAllowed(TestDescriptor(), null));
        Assert.False(TestRuntimeActivationGate.IsDescriptorAllowed(TestDescriptor(packageId: "brinevel-windows-runtime-other"), TestApproval()));
        // A well-formed hash that differs from the pinned one.
        Assert.False(TestRuntimeActivationGate.IsDescriptorAllowed(TestDescriptor(sha256: new string('0', 64)), TestApproval()));
        // Eleven entries with one repeated are not the pinned set.
        var repeated = TestRuntimeActivationGate.ArtifactIds[..10].Append(TestRuntimeActivationGate.ArtifactIds[0]).ToArray();
        Assert.False(TestRuntimeActivationGate.IsDescriptorAllowed(TestDescriptor(artifacts: repeated), TestApproval()));
    }

    [Fact]
    public void Production_gate_accepts_a_descriptor_of_the_pinned_channel_and_artifact_count_only()
    {
        // Package id, versions and hash here are arbitrary, so any pass rests on channel, artifact
        // count and size.
        var descriptor = new ModelPackageDescriptor("internal", "brinevel-runtime-1", "1.0.0", "v85n",
            ProductionArtifacts(11), "1.3.6", 1000, new string('a', 64));
        Assert.True(ProductionRuntimeActivationGate.IsDescriptorAllowed(descriptor, ProductionApproval()));
        Assert.False(ProductionRuntimeActivationGate.IsDescriptorAllowed(descriptor with { Channel = "public" }, ProductionApproval()));
        // The approval pins 11 artifacts, so 10 is refused.
        Assert.False(ProductionRuntimeActivationGate.IsDescriptorAllowed(descriptor with { ArtifactIds = ProductionArtifacts(10) }, ProductionApproval()));
        // One byte above the 2_000_000_000 passed in the approval; 1000 passes above.
        Assert.False(ProductionRuntimeActivationGate.IsDescriptorAllowed(descriptor with { SizeBytes = 2_000_000_001 }, ProductionApproval()));
    }

    /// <summary>Keys that do not hash to the compiled-in fingerprints never pass, whatever the approval names.</summary>
    [Fact]
    public void Configuration_with_keys_other_than_the_pinned_ones_is_refused()
    {
        // Fixed-byte 32-byte keys. Every other argument is the matching pinned value, so the
        // refusals below come from the keys.
        var package = Enumerable.Repeat((byte)1, 32).ToArray();
        var license = Enumerable.Repeat((byte)2, 32).ToArray();
        var production = new ModelTrustConfiguration(4, null, new(), new(), ProductionApproval());
        Assert.False(ProductionRuntimeActivationGate.IsConfigurationAllowed(false, "production", ProductAccountApi.ProductionOrigin, "1.3.6",
            ProductAccountApi.BackendModelDeliveryEndpoints, production,
            new Dictionary<string, byte[]> { [ProductionRuntimeActivationGate.PackageSigningKeyId] = package },
            new Dictionary<string, byte[]> { [ProductionRuntimeActivationGate.LicenseSigningKeyId] = license }));
        var test = new ModelTrustConfiguration(2, "general-cls-v85n-onnx-dynamic", new(), new(), TestRuntimeApproval: TestApproval());
        // Same check for the test gate: staging origin, test approval and test key ids, with the
        // wrong key bytes.
        Assert.False(TestRuntimeActivationGate.IsConfigurationAllowed(true, "auth-model-int-a", new Uri(TestRuntimeActivationGate.StagingOrigin),
            "1.0.4-internal.1", ProductAccountApi.BackendModelDeliveryEndpoints, test,
            new Dictionary<string, byte[]> { [TestRuntimeActivationGate.PackageSigningKeyId] = package },
            new Dictionary<string, byte[]> { [TestRuntimeActivationGate.LicenseSigningKeyId] = license }));
    }
}
