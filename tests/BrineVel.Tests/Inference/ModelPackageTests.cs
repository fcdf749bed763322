/*
 * Tests InMemoryModelPackageLoader and OrtModelSession on packages that InferenceTestData builds
 * around a 4-class classifier. Loading must refuse changed model bytes, a class count that
 * disagrees with the class map, a changed manifest and an unlisted file. Session creation must
 * refuse a graph whose output width differs from the class count, and Run must refuse input
 * outside the 128×128 contract.
 */
using System.Text;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using BrineVel.Inference.Runtime;

namespace BrineVel.Tests.Inference;

public sealed class ModelPackageTests
{
    private const string ArtifactId = "target-cls-full-onnx-dynamic";

    [Fact]
    public void InMemoryPackageLoadsVerifiedModelAndRunsOnCpu()
    {
        var model = InferenceTestData.Classifier(4);
        using var package = InMemoryModelPackageLoader.Load(InferenceTestData.Package(ArtifactId, model, 4));

        var artifact = package.GetModel(ArtifactId);
        Assert.Equal(ModelTask.Classify, artifact.Task);
        Assert.Equal(["物品0", "物品1", "物品2", "物品3"], artifact.Classes.Select(item => item.Name));
        Assert.Equal(InferenceTestData.Sha256(model), artifact.Sha256);

        using var session = OrtModelSession.Create(artifact, InferenceProvider.DirectML);
        // Two zero-valued 128×128 images: the graph averages them to zeros, so every probability
        // is 0.25.
        var output = session.Run(new ImageTensor(new float[2 * 3 * 128 * 128], 2, 3, 128, 128));
        Assert.Equal([2, 4], output.Dimensions);
        Assert.Equal(2, output.Values.Length / 4);
        // Each row is a softmax, so the first four values sum to 1 within 3 decimals.
        Assert.Equal(1f, output.Values.Take(4).Sum(), 3);
        // DirectML is not present here: the session falls back to CPU and says why.
        Assert.Equal(new[] { InferenceProvider.DirectML, InferenceProvider.Cpu }, new[] { session.Status.RequestedProvider, session.Status.ActiveProvider });
        Assert.NotNull(session.Status.FallbackReason);
        Assert.Equal(1, session.Status.RunCount);
    }

    public static TheoryData<string> Tampering => ["model-bytes", "class-count", "manifest", "extra-file"];

    [Theory]
    [MemberData(nameof(Tampering))]
    public void InMemoryPackageRefusesTamperedContent(string tampering)
    {
        var model = InferenceTestData.Classifier(4);
        // The class-count case edits the JSON here, before the switch, which has no case for it.
        var files = tampering == "class-count"
            ? Recount(InferenceTestData.Package(ArtifactId, model, 4), 3)
            : InferenceTestData.Package(ArtifactId, model, 4);
        switch (tampering)
        {
            case "model-bytes":
                var changed = files["models/target-cls-full.onnx"].ToArray();
                // Flipping the model's last bit keeps its size but makes its SHA-256 differ from
                // the manifest and the approval.
                changed[^1] ^= 1;
                files["models/target-cls-full.onnx"] = changed;
                break;
            case "manifest":
                // A trailing space changes the manifest bytes and so its hash, which the approval
                // carries.
                files["package-manifest.json"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(files["package-manifest.json"].Span) + " ");
                break;
            case "extra-file":
                // A file that the manifest does not list.
                files["ocr/unlisted.bin"] = new byte[] { 1 };
                break;
        }

        Assert.Throws<ModelPackageException>(() => InMemoryModelPackageLoader.Load(files));
    }

    [Fact]
    public void SessionRefusesModelWhoseOutputDoesNotMatchClassCount()
    {
        // The package and its class map agree on 4 classes, but the graph has 5 outputs.
        using var package = InMemoryModelPackageLoader.Load(InferenceTestData.Package(ArtifactId, InferenceTestData.Classifier(5), 4));

        // The refusal comes from session creation, before Run is ever called.
        var error = Assert.Throws<ModelPackageException>(() => OrtModelSession.Create(package.GetModel(ArtifactId)));
        Assert.Contains("类别数", error.Message);
    }

    [Fact]
    public void SessionRefusesInputOutsideTheClassifierContract()
    {
        using var package = InMemoryModelPackageLoader.Load(InferenceTestData.Package(ArtifactId, InferenceTestData.Classifier(4), 4));
        using var session = OrtModelSession.Create(package.GetModel(ArtifactId));

        // 64×64 is outside the 128×128 input contract; RunCount staying 0 shows that the refused
        // call is not counted as a run.
        Assert.Throws<ArgumentException>(() => session.Run(new ImageTensor(new float[3 * 64 * 64], 1, 3, 64, 64)));
        Assert.Equal(0, session.Status.RunCount);
    }

    /// <summary>Keeps hashes consistent but makes the approval and payload claim another class count than the class map.</summary>
    private static Dictionary<string, ReadOnlyMemory<byte>> Recount(Dictionary<string, ReadOnlyMemory<byte>> files, int classes)
    {
        // The plain-text replace relies on JsonSerializer's compact output, "class_count":4 with
        // no spaces; in the manifest only the model entry has that key.
        var manifest = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(files["package-manifest.json"].Span).Replace("\"class_count\":4", $"\"class_count\":{classes}"));
        var approval = System.Text.Json.Nodes.JsonNode.Parse(files["approval.json"].Span)!;
        approval["models"]![0]!["class_count"] = classes;
        // Rehashing the changed manifest keeps the approval's match intact, so only the class map
        // disagrees.
        approval["equivalence_evidence"]!["payload_manifest_sha256"] = InferenceTestData.Sha256(manifest);
        files["package-manifest.json"] = manifest;
        files["approval.json"] = Encoding.UTF8.GetBytes(approval.ToJsonString());
        return files;
    }
}
