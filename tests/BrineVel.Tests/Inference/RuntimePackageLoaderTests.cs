/*
 * Tests WindowsRecognitionRuntimePackageLoader on eleven plaintext artifacts: six models, three
 * class maps, the OCR config and a runtime map that binds them. The map carries tensor names,
 * preprocess contracts and a bounded batch axis, and the tests check that these reach
 * OrtModelSession through the loaded package. Loading must refuse changed bytes, a context class
 * count that disagrees with the map, and a missing artifact. Session creation must refuse a graph
 * whose output name differs from the map.
 */
using System.Security.Cryptography;
using BrineVel.Inference.ModelPackages;
using BrineVel.Inference.Preprocessing;
using BrineVel.Inference.Runtime;

namespace BrineVel.Tests.Inference;

public sealed class RuntimePackageLoaderTests
{
    /// <summary>
    /// The context's general class count must match the 4 classes that the map binds to
    /// general-cls; one theory case sets 803 to break that.
    /// </summary>
    private static readonly EncryptedRuntimePackageContext Context = new("runtime-test", "1.0.0", "v77", "windows-recognition-model-v1", "windows-recognition-inputs-v1", "windows-recognition-outputs-v1", 4, new string('c', 64));

    [Fact]
    public void RuntimeMapContractsReachTheSessions()
    {
        using var runtime = WindowsRecognitionRuntimePackageLoader.Load(Context, Artifacts());

        // The general classifier is found through its binding, not through a fixed artifact id.
        var general = runtime.Package.GetModel(runtime.Bindings.GeneralClassifier.ModelArtifactId);
        Assert.Equal(["甲", "乙", "丙", "丁"], general.Classes.Select(item => item.Name));
        Assert.Equal("ocr-det", runtime.Bindings.RapidOcrDetectionArtifactId);
        Assert.Equal(640, Assert.Single(runtime.Bindings.UiDetector.SupportedTestedSizes));
        // Checks the classifier's preprocess contract and steps as the map declares them.
        RuntimePreprocessContractValidator.ValidateModel(general);
        using var session = OrtModelSession.Create(general);
        // A batch of 2 is within the map's bound of 1 to 2.
        Assert.Equal([2, 4], session.Run(new ImageTensor(new float[2 * 3 * 128 * 128], 2, 3, 128, 128)).Dimensions);
        // The runtime-map allows batches of at most 2.
        Assert.Throws<ModelPackageException>(() => session.Run(new ImageTensor(new float[3 * 3 * 128 * 128], 3, 3, 128, 128)));
    }

    [Theory]
    [InlineData("tampered-plaintext")]
    [InlineData("general-class-count")]
    [InlineData("missing-artifact")]
    public void LoaderRefusesArtifactsThatBreakTheManifestOrMap(string fault)
    {
        var artifacts = Artifacts().ToList();
        switch (fault)
        {
            case "tampered-plaintext":
                // The last byte is flipped while the recorded size and hash stay the same, so the
                // plaintext no longer matches them.
                var model = artifacts.Single(item => item.ArtifactId == "general-cls");
                var bytes = model.Plaintext.ToArray();
                bytes[^1] ^= 1;
                artifacts[artifacts.IndexOf(model)] = model with { Plaintext = bytes };
                break;
            case "missing-artifact":
                // The map still lists ocr-cls and binds it as the orientation model, but its bytes
                // are gone.
                artifacts.RemoveAll(item => item.ArtifactId == "ocr-cls");
                break;
        }
        var context = fault == "general-class-count" ? Context with { GeneralClassCount = 803 } : Context;

        Assert.Throws<ModelPackageException>(() => WindowsRecognitionRuntimePackageLoader.Load(context, artifacts));
    }

    [Fact]
    public void SessionRefusesModelWhoseTensorNamesBreakTheRuntimeMap()
    {
        // The map names the output "logits", while the graph's output stays "probabilities".
        using var runtime = WindowsRecognitionRuntimePackageLoader.Load(Context, Artifacts(outputName: "logits"));

        var error = Assert.Throws<ModelPackageException>(() => OrtModelSession.Create(runtime.Package.GetModel("general-cls")));
        Assert.Contains("runtime-map", error.Message);
    }

    /// <summary>The eleven artifacts of a signed runtime package: 6 models, 3 class maps, 2 configs.</summary>
    private static IReadOnlyList<EncryptedRuntimeArtifact> Artifacts(string outputName = "probabilities")
    {
        // One source hash shared by every binding and class map.
        var source = new string('d', 64);
        // The three OCR models are one byte each: nothing here opens a session on them, so only
        // their size and hash matter.
        var files = new List<(string Id, string Role, string Path, byte[] Bytes)>
        {
            ("ui-detector", "model", "models/ui-detector-v2.onnx", InferenceTestData.Classifier(2)),
            ("target-cls", "model", "models/target-cls-full.onnx", InferenceTestData.Classifier(3)),
            ("general-cls", "model", "models/general-cls-v77.onnx", InferenceTestData.Classifier(4)),
            ("ocr-det", "model", "ocr/ch_PP-OCRv4_det_infer.onnx", [1]),
            ("ocr-rec", "model", "ocr/ch_PP-OCRv4_rec_infer.onnx", [2]),
            ("ocr-cls", "model", "ocr/ch_ppocr_mobile_v2.0_cls_infer.onnx", [3]),
            ("ui-detector-labels", "class_map", "labels/ui-detector-v2.json", Labels(["item_box", "player_panel"])),
            ("target-cls-labels", "class_map", "labels/target-cls-full.json", Labels(["A", "B", "C"])),
            ("general-cls-labels", "class_map", "labels/general-cls-v77.json", Labels(["甲", "乙", "丙", "丁"])),
            ("ocr-config", "config", "ocr/config.yaml", "Global: {}\n"u8.ToArray()),
        };
        // Package id and contract versions come from Context. Non-model artifacts get an empty
        // task and no tensor contract. Only general-cls has a fixed output width of 4, and the
        // batch axis is bounded to 1 to 2 at runtime, which the batch-of-3 check relies on.
        var map = InferenceTestData.Json(new
        {
            schema_version = 1, package_id = Context.PackageId, model_contract_version = Context.ModelContractVersion,
            input_contract_version = Context.InputContractVersion, output_contract_version = Context.OutputContractVersion,
            artifacts = files.Select(file => new
            {
                artifact_id = file.Id, role = file.Role, logical_runtime_path = file.Path,
                task = file.Id == "ui-detector" ? "detect" : file.Role == "model" ? "classify" : "",
                tensor_contract = file.Role != "model" ? null : new
                {
                    input = new { name = "images", element_type = "float32", dimensions = new object[] { "batch", 3, "height", "width" } },
                    output = new { name = outputName, element_type = "float32", dimensions = new object[] { "batch", file.Id == "general-cls" ? 4 : "classes" } },
                },
                preprocess_contract = Preprocess(file.Id),
                preprocess_steps = RuntimePreprocessContractValidator.Steps[Preprocess(file.Id)],
                dynamic_axes = new[] { new { axis = "batch", graph_mode = "dynamic", runtime_mode = "bounded", minimum = 1, maximum = 2, allowed_values = Array.Empty<int>(), multiple_of = (int?)null } },
            }),
            bindings = new
            {
                ui_detector = Binding("ui-detector", 2, [640]),
                target_classifier = Binding("target-cls", 3, []),
                general_classifier = Binding("general-cls", 4, []),
                rapidocr_detection_artifact_id = "ocr-det", rapidocr_recognition_artifact_id = "ocr-rec",
                rapidocr_orientation_artifact_id = "ocr-cls", rapidocr_configuration_artifact_id = "ocr-config",
            },
        });
        // The map is appended last, after it is serialized, so it does not list itself.
        files.Add(("runtime-map", "config", "runtime-map.json", map));
        // Each artifact carries its byte length, an uppercase hex SHA-256 and its plaintext.
        return files.Select(file => new EncryptedRuntimeArtifact(file.Id, file.Role, file.Bytes.Length, Convert.ToHexString(SHA256.HashData(file.Bytes)), file.Bytes)).ToArray();

        // Class map ids follow the id + "-labels" naming used in the file list.
        object Binding(string id, int classes, int[] sizes) => new
        {
            model_artifact_id = id, class_map_artifact_id = id + "-labels", class_count = classes, input_contract = "float32 [batch,3,h,w]",
            output_contract = $"[batch,{classes}]", supported_tested_sizes = sizes, source_model_sha256 = source,
        };

        // The detector and the classifiers get the validator's contracts, and the OCR models get
        // their own names; every result is also used as a key into Steps.
        static string Preprocess(string id) => id switch
        {
            "ui-detector" => RuntimePreprocessContractValidator.DetectorContract,
            "ocr-det" => "rapidocr-detection",
            "ocr-rec" => "rapidocr-recognition",
            "ocr-cls" => "rapidocr-orientation",
            _ => RuntimePreprocessContractValidator.ClassifierContract,
        };

        // Every class map uses the same artifact_id and source hash, with names indexed in order.
        byte[] Labels(string[] names) => InferenceTestData.Json(new
        {
            schema_version = 1, artifact_id = "labels", class_count = names.Length, bound_source_model_sha256 = source,
            classes = names.Select((name, index) => new { index, name }),
        });
    }
}
