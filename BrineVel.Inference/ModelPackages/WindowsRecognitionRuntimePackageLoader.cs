/*
 * Turns a list of decrypted runtime artifacts into a verified recognition package. Each artifact
 * is first checked against its authenticated size and hash. The runtime-map artifact is then
 * parsed; it must match the context's identity and contract versions and list every other artifact
 * with its signed role. Non-model artifacts become plain files keyed by logical path, and model
 * artifacts also get tensor, preprocessing and dynamic-axis contracts; the three model bindings
 * and four OCR ids are then resolved against these. On any failure after copying starts, every
 * copied plaintext buffer is zeroed before the exception propagates.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// Builds the production recognition package from the decrypted runtime artifacts. The config
/// artifact "runtime-map" names each artifact's logical path and the load contracts (tensor,
/// preprocessing, dynamic axes) that sessions and preprocessors check later.
/// </summary>
public static class WindowsRecognitionRuntimePackageLoader
{
    public const string RuntimeMapArtifactId = "runtime-map";

    /// <summary>
    /// Property names must match the JsonPropertyName spellings exactly, because case-insensitive
    /// matching is off.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = false };

    public static WindowsRecognitionRuntimePackage Load(
        EncryptedRuntimePackageContext context,
        IReadOnlyList<EncryptedRuntimeArtifact> artifacts)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(artifacts);
        // Artifact ids are compared ordinally, so ids that differ only in case are distinct.
        var byId = new Dictionary<string, EncryptedRuntimeArtifact>(StringComparer.Ordinal);
        foreach (var artifact in artifacts)
        {
            ArgumentNullException.ThrowIfNull(artifact);
            // A repeated artifact id fails immediately, before its hash is checked.
            if (!byId.TryAdd(artifact.ArtifactId, artifact))
                throw new ModelPackageException("运行时条目重复：" + artifact.ArtifactId);
            // Every plaintext must match the size and SHA-256 of the authenticated manifest entry.
            if (artifact.Plaintext.Length != artifact.PlaintextSizeBytes
                || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(artifact.Plaintext.Span), Convert.FromHexString(artifact.PlaintextSha256)))
            {
                throw new ModelPackageException("运行时条目大小或 SHA-256 不匹配：" + artifact.ArtifactId);
            }
        }
        // The map must be present and have the config role; its plaintext was already verified in
        // the loop above.
        if (!byId.TryGetValue(RuntimeMapArtifactId, out var mapArtifact) || mapArtifact.Role != "config")
            throw new ModelPackageException("运行时包缺少 runtime-map。");
        // Parsing goes through Deserialize, so bad JSON or a null document becomes
        // ModelPackageException.
        var map = Deserialize<RuntimeMap>(mapArtifact.Plaintext.Span, "runtime-map");
        if (map.SchemaVersion != 1
            || map.PackageId != context.PackageId
            || map.ModelContractVersion != context.ModelContractVersion
            || map.InputContractVersion != context.InputContractVersion
            || map.OutputContractVersion != context.OutputContractVersion)
        {
            throw new ModelPackageException("runtime-map 与已认证包身份或契约版本不一致。");
        }
        // Every artifact but the map itself is listed exactly once, under the role it was signed with.
        if (map.Artifacts.Length != byId.Count - 1
            || map.Artifacts.Any(entry => !byId.TryGetValue(entry.ArtifactId, out var artifact) || artifact.Role != entry.Role || entry.ArtifactId == RuntimeMapArtifactId))
        {
            throw new ModelPackageException("runtime-map 未覆盖全部运行时条目或角色不一致。");
        }

        // Bindings are keyed ordinally by artifact id and files by logical path ignoring case, so
        // two paths that differ only in case count as duplicates. The buffers dictionary holds the
        // copies that must be wiped on failure.
        var bindings = ImmutableDictionary.CreateBuilder<string, WindowsRuntimeArtifactBinding>(StringComparer.Ordinal);
        var files = ImmutableDictionary.CreateBuilder<string, VerifiedPackageFile>(StringComparer.OrdinalIgnoreCase);
        var buffers = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            foreach (var entry in map.Artifacts)
            {
                var artifact = byId[entry.ArtifactId];
                // The plaintext is copied into a new array. After success the verified files and
                // models keep that array; on failure the catch block zeroes it.
                var bytes = artifact.Plaintext.ToArray();
                buffers.Add(entry.ArtifactId, bytes);
                // Hex hashes are lowercased, so the stored form is the same whatever case the
                // manifest used.
                var sha256 = artifact.PlaintextSha256.ToLowerInvariant();
                // Every entry outside the model role, class maps included, is stored only as a
                // file, and its logical path must be unique.
                if (entry.Role != "model")
                {
                    if (!files.TryAdd(entry.LogicalRuntimePath, new VerifiedPackageFile(entry.LogicalRuntimePath, bytes, sha256)))
                        throw new ModelPackageException("runtime-map 逻辑路径重复：" + entry.LogicalRuntimePath);
                    continue;
                }
                // A model artifact needs a tensor contract. Its dynamic axes become a dictionary
                // keyed by axis name, so a repeated axis name throws ArgumentException from
                // ToImmutableDictionary.
                var binding = new WindowsRuntimeArtifactBinding(
                    entry.ArtifactId,
                    entry.Role,
                    entry.LogicalRuntimePath,
                    entry.Task,
                    ToContract(entry.TensorContract ?? throw new ModelPackageException("模型缺少张量契约：" + entry.ArtifactId)),
                    entry.PreprocessContract,
                    [.. entry.PreprocessSteps],
                    new OnnxDynamicContract(entry.DynamicAxes.ToImmutableDictionary(
                        static axis => axis.Axis,
                        static axis => new OnnxRuntimeAxisContract(axis.Axis, axis.GraphMode, axis.RuntimeMode, axis.Minimum, axis.Maximum, [.. axis.AllowedValues], axis.MultipleOf),
                        StringComparer.Ordinal)));
                bindings.Add(entry.ArtifactId, binding);
                // The model's file entry carries the same contracts as its binding, so a lookup by
                // path sees them too.
                if (!files.TryAdd(entry.LogicalRuntimePath, new VerifiedPackageFile(entry.LogicalRuntimePath, bytes, sha256,
                        binding.TensorContract, binding.PreprocessContract, binding.PreprocessSteps, binding.DynamicContract)))
                {
                    throw new ModelPackageException("runtime-map 逻辑路径重复：" + entry.LogicalRuntimePath);
                }
            }

            // Only Bind fills this dictionary, so it ends up holding just the three bound models;
            // other model artifacts remain reachable through bindings and files.
            var models = ImmutableDictionary.CreateBuilder<string, VerifiedModelArtifact>(StringComparer.Ordinal);
            // Each consumer needs its own model artifact, because Bind rejects a model id that is
            // already in models.
            var ui = Bind(map.Bindings.UiDetector, "ui_detector", ModelTask.Detect);
            var target = Bind(map.Bindings.TargetClassifier, "target_classifier", ModelTask.Classify);
            var general = Bind(map.Bindings.GeneralClassifier, "general_classifier", ModelTask.Classify);
            // Only the general classifier's class count is checked against the authenticated
            // context.
            if (general.ClassCount != context.GeneralClassCount)
                throw new ModelPackageException($"通用分类器类别数与已认证包不一致：{general.ClassCount} / {context.GeneralClassCount}");
            // Each of the four OCR ids must appear in the map under the fixed logical path given
            // here; their roles are not checked.
            var result = new WindowsRecognitionRuntimeBindings(
                ui,
                target,
                general,
                OcrArtifact(map.Bindings.RapidOcrDetectionArtifactId, "ocr/ch_PP-OCRv4_det_infer.onnx"),
                OcrArtifact(map.Bindings.RapidOcrRecognitionArtifactId, "ocr/ch_PP-OCRv4_rec_infer.onnx"),
                OcrArtifact(map.Bindings.RapidOcrOrientationArtifactId, "ocr/ch_ppocr_mobile_v2.0_cls_infer.onnx"),
                OcrArtifact(map.Bindings.RapidOcrConfigurationArtifactId, "ocr/config.yaml"),
                bindings.ToImmutable());
            // The package hash is the context's authenticated manifest hash, lowercased; no hash
            // is computed here.
            return new WindowsRecognitionRuntimePackage(
                new VerifiedModelPackage(context.PackageId, context.AuthenticatedManifestSha256.ToLowerInvariant(), models.ToImmutable(), files.ToImmutable()),
                result);

            // Resolves one consumer. The model id must be in bindings with the task string detect
            // or classify that matches the requested task, and the class map id must belong to a
            // mapped artifact in the class_map role. ReadClasses then parses and checks the class
            // map, and the model is added to models with its buffer and lowercased hash.
            WindowsRecognitionModelBinding Bind(RuntimeModelBinding? source, string consumer, ModelTask task)
            {
                // Checking buffers before byId keeps the byId lookup safe from a missing key,
                // because every buffer key comes from a map entry that is already known to be in
                // byId.
                if (source is null || !bindings.TryGetValue(source.ModelArtifactId, out var model) || model.Task != (task == ModelTask.Detect ? "detect" : "classify")
                    || !buffers.TryGetValue(source.ClassMapArtifactId, out var classBytes) || byId[source.ClassMapArtifactId].Role != "class_map")
                {
                    throw new ModelPackageException("runtime-map 缺少模型绑定：" + consumer);
                }
                var classes = ReadClasses(classBytes, source);
                // The class map's logical path comes from its map entry; Single throws if that id
                // appears more than once.
                var binding = new WindowsRecognitionModelBinding(
                    consumer, source.ModelArtifactId, source.ClassMapArtifactId, task, source.ClassCount, source.InputContract,
                    model.PreprocessContract, source.OutputContract, [.. source.SupportedTestedSizes],
                    model.LogicalRuntimePath, map.Artifacts.Single(entry => entry.ArtifactId == source.ClassMapArtifactId).LogicalRuntimePath,
                    model.TensorContract, model.PreprocessSteps, model.DynamicContract, source.SourceModelSha256);
                if (!models.TryAdd(source.ModelArtifactId, new VerifiedModelArtifact(
                        source.ModelArtifactId, task, buffers[source.ModelArtifactId], byId[source.ModelArtifactId].PlaintextSha256.ToLowerInvariant(),
                        source.SourceModelSha256, source.ClassCount, classes, source.InputContract, source.OutputContract,
                        [.. source.SupportedTestedSizes], model.TensorContract, model.PreprocessContract, model.PreprocessSteps, model.DynamicContract)))
                {
                    throw new ModelPackageException("runtime-map 重复绑定模型：" + source.ModelArtifactId);
                }
                return binding;
            }

            // Only confirms that the id and path pair exists, then returns the id unchanged.
            string OcrArtifact(string artifactId, string logicalPath)
            {
                if (!map.Artifacts.Any(entry => entry.ArtifactId == artifactId && entry.LogicalRuntimePath == logicalPath))
                    throw new ModelPackageException("runtime-map 缺少 RapidOCR 条目：" + logicalPath);
                return artifactId;
            }
        }
        catch
        {
            // Wipes every copy made so far, whatever failed, and then rethrows the original
            // exception.
            foreach (var bytes in buffers.Values)
                CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    /// <summary>The class map must have exactly the bound count, in index order, with unique names.</summary>
    private static ImmutableArray<ModelClass> ReadClasses(byte[] bytes, RuntimeModelBinding binding)
    {
        var map = Deserialize<ClassMap>(bytes, "类别表 " + binding.ClassMapArtifactId);
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Any stops at the first bad entry, and the names.Add call inside the projection is what
        // catches repeated names. Example: a count of 3 needs indices 0, 1, 2 in order and three
        // distinct non-blank names; a source hash that differs only in case still matches.
        if (binding.ClassCount <= 0 || map.SchemaVersion != 1 || map.ClassCount != binding.ClassCount || map.Classes.Length != binding.ClassCount
            || !string.Equals(map.BoundSourceModelSha256, binding.SourceModelSha256, StringComparison.OrdinalIgnoreCase)
            || map.Classes.Select((item, index) => item.Index != index || string.IsNullOrWhiteSpace(item.Name) || !names.Add(item.Name)).Any(static bad => bad))
        {
            throw new ModelPackageException("类别表与 runtime-map 绑定不一致：" + binding.ClassMapArtifactId);
        }
        return [.. map.Classes];
    }

    /// <summary>
    /// Each endpoint goes through ToEndpoint. Dimensions [1, 3, "h", "w"] become two fixed and two
    /// dynamic dimensions, and any element type other than float32 fails.
    /// </summary>
    private static OnnxTensorContract ToContract(RuntimeTensorContract contract) => new(ToEndpoint(contract.Input), ToEndpoint(contract.Output));

    /// <summary>A number is a fixed dimension; a string names a dynamic one.</summary>
    private static OnnxTensorEndpoint ToEndpoint(RuntimeTensorEndpoint endpoint) => new(
        endpoint.Name,
        endpoint.ElementType == "float32" ? typeof(float) : throw new ModelPackageException("不支持的张量类型：" + endpoint.ElementType),
        [.. endpoint.Dimensions.Select(static dimension => dimension.ValueKind == JsonValueKind.Number
            ? OnnxTensorDimension.Fixed(dimension.GetInt32())
            : OnnxTensorDimension.Dynamic(dimension.GetString() ?? throw new ModelPackageException("张量维度无效。")))]);

    /// <summary>
    /// Wraps JSON and invalid-operation failures, and a JSON null, in ModelPackageException with
    /// the label in the message.
    /// </summary>
    private static T Deserialize<T>(ReadOnlySpan<byte> bytes, string label)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ?? throw new ModelPackageException(label + "为空。");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new ModelPackageException("无法解析" + label + "。", ex);
        }
    }

    private sealed class RuntimeMap
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; }
        [JsonPropertyName("package_id")] public string PackageId { get; init; } = string.Empty;
        [JsonPropertyName("model_contract_version")] public string ModelContractVersion { get; init; } = string.Empty;
        [JsonPropertyName("input_contract_version")] public string InputContractVersion { get; init; } = string.Empty;
        [JsonPropertyName("output_contract_version")] public string OutputContractVersion { get; init; } = string.Empty;
        [JsonPropertyName("artifacts")] public RuntimeArtifactEntry[] Artifacts { get; init; } = [];
        [JsonPropertyName("bindings")] public RuntimeBindings Bindings { get; init; } = new();
    }

    /// <summary>
    /// Role decides which path Load takes: model entries need TensorContract, while the preprocess
    /// contract, steps and axes are copied as they are.
    /// </summary>
    private sealed class RuntimeArtifactEntry
    {
        [JsonPropertyName("artifact_id")] public string ArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("role")] public string Role { get; init; } = string.Empty;
        [JsonPropertyName("logical_runtime_path")] public string LogicalRuntimePath { get; init; } = string.Empty;
        [JsonPropertyName("task")] public string Task { get; init; } = string.Empty;
        [JsonPropertyName("tensor_contract")] public RuntimeTensorContract? TensorContract { get; init; }
        [JsonPropertyName("preprocess_contract")] public string PreprocessContract { get; init; } = string.Empty;
        [JsonPropertyName("preprocess_steps")] public string[] PreprocessSteps { get; init; } = [];
        [JsonPropertyName("dynamic_axes")] public RuntimeAxis[] DynamicAxes { get; init; } = [];
    }

    private sealed class RuntimeTensorContract
    {
        [JsonPropertyName("input")] public RuntimeTensorEndpoint Input { get; init; } = new();
        [JsonPropertyName("output")] public RuntimeTensorEndpoint Output { get; init; } = new();
    }

    /// <summary>
    /// Dimensions stay as raw JsonElements, so each one can be either a number or a string.
    /// </summary>
    private sealed class RuntimeTensorEndpoint
    {
        [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
        [JsonPropertyName("element_type")] public string ElementType { get; init; } = string.Empty;
        [JsonPropertyName("dimensions")] public JsonElement[] Dimensions { get; init; } = [];
    }

    /// <summary>
    /// The limits are nullable, so an absent minimum, maximum or step passes through as null.
    /// </summary>
    private sealed class RuntimeAxis
    {
        [JsonPropertyName("axis")] public string Axis { get; init; } = string.Empty;
        [JsonPropertyName("graph_mode")] public string GraphMode { get; init; } = string.Empty;
        [JsonPropertyName("runtime_mode")] public string RuntimeMode { get; init; } = string.Empty;
        [JsonPropertyName("minimum")] public int? Minimum { get; init; }
        [JsonPropertyName("maximum")] public int? Maximum { get; init; }
        [JsonPropertyName("allowed_values")] public int[] AllowedValues { get; init; } = [];
        [JsonPropertyName("multiple_of")] public int? MultipleOf { get; init; }
    }

    /// <summary>
    /// A missing model binding fails in Bind. An absent OCR id reads as an empty string and is then
    /// looked up like any other id.
    /// </summary>
    private sealed class RuntimeBindings
    {
        [JsonPropertyName("ui_detector")] public RuntimeModelBinding? UiDetector { get; init; }
        [JsonPropertyName("target_classifier")] public RuntimeModelBinding? TargetClassifier { get; init; }
        [JsonPropertyName("general_classifier")] public RuntimeModelBinding? GeneralClassifier { get; init; }
        [JsonPropertyName("rapidocr_detection_artifact_id")] public string RapidOcrDetectionArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("rapidocr_recognition_artifact_id")] public string RapidOcrRecognitionArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("rapidocr_orientation_artifact_id")] public string RapidOcrOrientationArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("rapidocr_configuration_artifact_id")] public string RapidOcrConfigurationArtifactId { get; init; } = string.Empty;
    }

    /// <summary>
    /// The class map is checked against ClassCount and SourceModelSha256 from this binding.
    /// </summary>
    private sealed class RuntimeModelBinding
    {
        [JsonPropertyName("model_artifact_id")] public string ModelArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("class_map_artifact_id")] public string ClassMapArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("class_count")] public int ClassCount { get; init; }
        [JsonPropertyName("input_contract")] public string InputContract { get; init; } = string.Empty;
        [JsonPropertyName("output_contract")] public string OutputContract { get; init; } = string.Empty;
        [JsonPropertyName("supported_tested_sizes")] public int[] SupportedTestedSizes { get; init; } = [];
        [JsonPropertyName("source_model_sha256")] public string SourceModelSha256 { get; init; } = string.Empty;
    }
}
