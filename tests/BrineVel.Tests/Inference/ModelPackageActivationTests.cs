/*
 * Tests ModelPackageActivationStore on the package files from RapidOcrTests, with the approval
 * written outside the package directory. An activated package becomes a snapshot under
 * state/packages, named by its payload manifest hash, which a new store over the same state reads
 * back. A refused package must leave nothing active, and the next activation rewrites a damaged
 * snapshot.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Runtime;

namespace BrineVel.Tests.Inference;

public sealed class ModelPackageActivationTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("brinevel-mp-").FullName;

    [Fact]
    public void ProbedPackageBecomesTheActiveSnapshot()
    {
        var (package, approval) = WritePackage();
        // The production probe runs the classifier and the whole OCR chain on the CPU.
        var store = new ModelPackageActivationStore(Path.Combine(root, "state"), approval, WindowsModelPackageCompatibilityProbe.VerifyCpu);

        using var activated = store.Activate(package);
        // A second store with a no-op probe can see only what the first store persisted.
        using var active = new ModelPackageActivationStore(Path.Combine(root, "state"), approval, _ => { }).LoadActive();

        Assert.Equal(activated.PayloadManifestSha256, active.PayloadManifestSha256);
        Assert.Equal(Path.Combine(root, "state", "packages", active.PayloadManifestSha256), active.RootPath);
        // 4 is the class count of the classifier in the RapidOcrTests package.
        Assert.Equal(4, active.GetModel("target-cls-full-onnx-dynamic").ClassCount);
    }

    [Theory]
    [InlineData("untrusted-approval")]
    [InlineData("tampered-model")]
    public void RefusedPackageIsNeverActivated(string fault)
    {
        var (package, approval) = WritePackage();
        if (fault == "tampered-model")
            File.AppendAllText(Path.Combine(package, "models", "target-cls-full.onnx"), " ");
        // In the tampered case the real approval hash is trusted, so only the changed model can
        // cause the refusal.
        var trusted = fault == "untrusted-approval" ? new[] { new string('0', 64) } : [InferenceTestData.Sha256(File.ReadAllBytes(approval))];
        var store = new ModelPackageActivationStore(Path.Combine(root, "state"), approval, _ => { }, trusted);

        Assert.Throws<ModelPackageException>(() => store.Activate(package));

        // Because nothing was ever activated, LoadActive fails with its not-yet-activated message.
        Assert.Contains("尚未激活", Assert.Throws<ModelPackageException>(() => store.LoadActive()).Message);
    }

    [Fact]
    public void CorruptedSnapshotIsRebuiltOnTheNextActivation()
    {
        var (package, approval) = WritePackage();
        var store = new ModelPackageActivationStore(Path.Combine(root, "state"), approval, _ => { });
        string model;
        // The snapshot is disposed before its model file is changed.
        using (var activated = store.Activate(package))
            model = Path.Combine(activated.RootPath, "models", "target-cls-full.onnx");
        File.SetAttributes(model, FileAttributes.Normal);
        File.AppendAllText(model, " ");

        // Activating the same package again must replace the damaged snapshot; the class count
        // shows that the model loads.
        using var again = store.Activate(package);

        Assert.Equal(4, again.GetModel("target-cls-full-onnx-dynamic").ClassCount);
    }

    public void Dispose()
    {
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(root, recursive: true);
    }

    /// <summary>Writes the package files under root/package and the approval beside it.</summary>
    private (string Package, string Approval) WritePackage()
    {
        var package = Path.Combine(root, "package");
        // Every file except approval.json goes under root/package, keeping its relative path.
        foreach (var (path, bytes) in RapidOcrTests.OcrPackageFiles.Where(file => file.Key != "approval.json"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(package, path))!);
            File.WriteAllBytes(Path.Combine(package, path), bytes.ToArray());
        }
        var approval = Path.Combine(root, "approval.json");
        File.WriteAllBytes(approval, RapidOcrTests.OcrPackageFiles["approval.json"].ToArray());
        return (package, approval);
    }
}
