/*
 * Tests GeneralClassifierActivationStore on two packages written into a temporary root: v77 with
 * 803 classes and a v78 candidate with 5, each with its approval beside it. Activation runs a
 * probe, given either as a fixed result or as the production CPU/DirectML check. It is refused
 * when the candidate's approval hash is not trusted or when the probe fails. State lives under
 * root/state, so a second store over that directory shows what was persisted.
 */
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Runtime;

namespace BrineVel.Tests.Inference;

public sealed class GeneralClassifierActivationTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("brinevel-gc-").FullName;

    [Fact]
    public void ActivatedCandidateIsWhatTheNextStoreResolves()
    {
        var (v77, candidate, trusted) = Versions();
        // A fixed probe result that names DirectML as active, so activation passes without the
        // real CPU/DirectML comparison.
        var agreeing = new GeneralClassifierCompatibilityResult([1], 1, 1, 1, 0, InferenceProvider.DirectML);
        var store = new GeneralClassifierActivationStore(Path.Combine(root, "state"), trusted, _ => agreeing);

        var result = store.Activate(candidate, v77);

        Assert.Equal("general-cls-v78-onnx-dynamic", result.ActiveVersion.Model.ArtifactId);
        // A new store over the same state directory proves that the activation was written to disk
        // and was not only held by the first store.
        var active = new GeneralClassifierActivationStore(Path.Combine(root, "state"), trusted, _ => agreeing).LoadActiveOrRollback(v77);
        Assert.Equal("general-cls-v78-onnx-dynamic", active.Model.ArtifactId);
        // 5 is the candidate's class count; v77 has 803, so this also tells the two versions
        // apart.
        Assert.Equal(5, active.Model.Classes.Length);
        Assert.True(File.Exists(Path.Combine(active.PackageRoot, "model.onnx")));
    }

    [Theory]
    [InlineData("untrusted-approval", "allowlist")]
    [InlineData("cpu-only-probe", "CPU/DirectML")]
    public void RefusedCandidateLeavesV77Active(string refusal, string reason)
    {
        var (v77, candidate, trusted) = Versions();
        // Trusting only v77's approval hash makes the candidate's approval untrusted. In the other
        // case both hashes are trusted, so only the real probe can refuse.
        if (refusal == "untrusted-approval")
            trusted = [v77.ApprovalManifestSha256];
        // The production probe compares CPU with DirectML; without DirectML it reports CPU as active.
        var store = new GeneralClassifierActivationStore(Path.Combine(root, "state"), trusted, GeneralClassifierCompatibilityProbe.VerifyCpuAndDirectMl);

        // The message must name the cause: the allowlist for the approval, CPU/DirectML for the
        // probe.
        Assert.Contains(reason, Assert.Throws<ModelPackageException>(() => store.Activate(candidate, v77)).Message);

        Assert.Equal("general-cls-v77-onnx-dynamic", store.LoadActiveOrRollback(v77).Model.ArtifactId);
    }

    [Fact]
    public void CorruptedSnapshotIsRebuiltOnTheNextRollback()
    {
        var (v77, _, trusted) = Versions();
        var store = new GeneralClassifierActivationStore(Path.Combine(root, "state"), trusted, GeneralClassifierCompatibilityProbe.VerifyCpuAndDirectMl);
        // Rolling back writes a v77 snapshot; its model.onnx is then overwritten with one byte, so
        // its content no longer matches.
        var model = Path.Combine(store.RollbackToV77(v77).PackageRoot, "model.onnx");
        // Resetting the attributes first lets the write go through even if the store marked the
        // snapshot read-only.
        File.SetAttributes(model, FileAttributes.Normal);
        File.WriteAllBytes(model, [0]);

        // The second rollback must notice the damaged snapshot and rebuild it, still resolving
        // v77.
        Assert.Equal("general-cls-v77-onnx-dynamic", store.RollbackToV77(v77).Model.ArtifactId);
    }

    public void Dispose()
    {
        // Clears every file's attributes so that a read-only snapshot file cannot make the
        // recursive delete fail.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(root, recursive: true);
    }

    private (VerifiedGeneralClassifierVersion V77, VerifiedGeneralClassifierVersion Candidate, string[] Trusted) Versions()
    {
        // Each version is loaded from its package root and the approval written beside it.
        var v77 = GeneralClassifierPackageLoader.Load(WritePackage("general-cls-v77", 803), Path.Combine(root, "general-cls-v77.approval.json"));
        var candidate = GeneralClassifierPackageLoader.Load(WritePackage("general-cls-v78", 5), Path.Combine(root, "general-cls-v78.approval.json"));
        return (v77, candidate, [v77.ApprovalManifestSha256, candidate.ApprovalManifestSha256]);
    }

    /// <summary>Writes a general-classifier package and its approval beside it; returns the package root.</summary>
    private string WritePackage(string stem, int classes)
    {
        var package = Path.Combine(root, stem);
        Directory.CreateDirectory(Path.Combine(package, "models"));
        Directory.CreateDirectory(Path.Combine(package, "labels"));
        // One 64-character source hash ties together the label map, the manifest's model entry and
        // the approval's source_model.
        var source = new string('b', 64);
        var model = InferenceTestData.Classifier(classes);
        var labels = InferenceTestData.Json(new
        {
            schema_version = 1, artifact_id = stem, class_count = classes, bound_source_model_sha256 = source,
            classes = Enumerable.Range(0, classes).Select(index => new { index, name = stem + "-" + index }),
        });
        File.WriteAllBytes(Path.Combine(package, "models", stem + ".onnx"), model);
        File.WriteAllBytes(Path.Combine(package, "labels", stem + ".json"), labels);
        // The manifest lists both files with their sizes and SHA-256 values, so changed bytes no
        // longer match their entries.
        File.WriteAllBytes(Path.Combine(package, "package-manifest.json"), InferenceTestData.Json(new
        {
            schema_version = 1, package_id = stem + "-package", status = "owner-approved-internal-windows-candidate",
            model = new
            {
                artifact_id = stem + "-onnx-dynamic", task = "classify", class_count = classes, source_model_sha256 = source,
                onnx_sha256 = InferenceTestData.Sha256(model), dynamic_batch_height_width = true,
                input_contract = "float32 [batch,3,128,128]", output_contract = $"softmax probabilities [batch,{classes}]",
            },
            files = new[]
            {
                new { path = $"models/{stem}.onnx", size_bytes = model.Length, sha256 = InferenceTestData.Sha256(model) },
                new { path = $"labels/{stem}.json", size_bytes = labels.Length, sha256 = InferenceTestData.Sha256(labels) },
            },
        }));
        // The approval is written in root, outside the package, and repeats the model's hash and
        // size and the label map's hash.
        File.WriteAllBytes(Path.Combine(root, stem + ".approval.json"), InferenceTestData.Json(new
        {
            schema_version = 1, package_id = stem + "-package", status = "owner-approved-internal-windows-candidate", artifact_id = stem + "-onnx-dynamic",
            source_model = new { sha256 = source, class_count = classes },
            windows_artifact = new { sha256 = InferenceTestData.Sha256(model), size_bytes = model.Length, label_map_sha256 = InferenceTestData.Sha256(labels), dynamic_batch_height_width = true },
        }));
        return package;
    }
}
