/*
 * Verifies a general classifier model package on disk against a separate approval manifest and
 * returns a description of the checked version. Load reads and parses both JSON documents,
 * cross-checks their identity and status, hashes every file the package manifest lists, and
 * rejects any extra or missing file. It then checks the ONNX model and label map named from the
 * artifact id against both documents before building the result. Each package-relative path goes
 * through NormalizeRelativePath and ResolveInsideRoot so it stays beneath the root. Any failure
 * surfaces as a ModelPackageException, and the only shared state is the serializer options.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Inference.ModelPackages;

public static class GeneralClassifierPackageLoader
{
    /// <summary>
    /// Created once and reused by every Parse call; apart from case sensitivity these are the
    /// default System.Text.Json options, so properties the models don't map are ignored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // snake_case in each typed model makes manifest field matching exact.
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>
    /// Relative to the package root; RejectUndeclaredFiles also accepts this file without it
    /// appearing in the manifest's own file list.
    /// </summary>
    private const string ManifestPath = "package-manifest.json";
    private const string ApprovedStatus = "owner-approved-internal-windows-candidate";
    /// <summary>
    /// Stripped from the approved artifact id to get the base name of the model and label files.
    /// </summary>
    private const string DynamicSuffix = "-onnx-dynamic";

    /// <summary>
    /// The steps run in a fixed order: identity checks need both parsed documents, and the model
    /// and label lookups need the index built from fully hashed files. The first failed check
    /// throws, so no partial result is ever returned.
    /// </summary>
    public static VerifiedGeneralClassifierVersion Load(
        string packageRoot,
        string approvalManifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(approvalManifestPath);

        // Trimming the trailing separator lets ResolveInsideRoot append exactly one separator when
        // it tests containment.
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageRoot));
        if (!Directory.Exists(rootPath))
        {
            throw new ModelPackageException(
                "通用分类模型包目录不存在：" + rootPath);
        }

        // ResolveInsideRoot only checks components below the root, so the root itself is checked
        // here.
        RejectReparsePoint(rootPath, string.Empty);
        var approvalPath = Path.GetFullPath(approvalManifestPath);
        var approvalBytes = RejectReparsePointsAndReadBytes(approvalPath);
        var approval = Parse<GeneralClassifierApproval>(
            approvalBytes, approvalPath, "通用分类器批准清单");
        var manifestPath = ResolveInsideRoot(rootPath, ManifestPath);
        var manifestBytes = RejectReparsePointsAndReadBytes(manifestPath);
        var manifest = Parse<GeneralClassifierManifest>(
            manifestBytes, manifestPath, "通用分类模型包清单");
        VerifyIdentity(approval, manifest);

        // Hashes each listed file before anything else relies on it, and yields a case-insensitive
        // index keyed by normalized path.
        var entriesByPath = VerifyEveryFileAndBuildIndex(rootPath, manifest.Files);
        RejectUndeclaredFiles(rootPath, entriesByPath.Keys);
        if (!approval.ArtifactId.EndsWith(
                DynamicSuffix, StringComparison.Ordinal))
        {
            throw new ModelPackageException(
                "通用分类器 artifact_id 必须以 -onnx-dynamic 结尾。");
        }

        // For example, "abc-onnx-dynamic" gives base id "abc", so the package must contain
        // "models/abc.onnx" and "labels/abc.json"; lookups ignore case.
        var baseId = approval.ArtifactId[..^DynamicSuffix.Length];
        var modelPath = "models/" + baseId + ".onnx";
        var labelPath = "labels/" + baseId + ".json";
        if (!entriesByPath.TryGetValue(modelPath, out var modelEntry) ||
            !entriesByPath.TryGetValue(labelPath, out var labelEntry))
        {
            throw new ModelPackageException(
                "通用分类模型与类别表必须作为同一包内的原子版本交付。");
        }

        VerifyApprovedArtifactIdentity(
            approval, manifest, modelEntry, labelEntry);
        // The label file is read again here to parse it; the hash reported for it later is the
        // manifest entry's value, which was already checked against the file.
        var labelPathFull = ResolveInsideRoot(rootPath, labelPath);
        var labelBytes = RejectReparsePointsAndReadBytes(labelPathFull);
        var classMap = Parse<ClassMap>(
            labelBytes, labelPathFull, "通用分类器类别表");
        // Manifest class count was already required to be positive and equal to the approval's, so
        // this also ties the label array length to both documents.
        if (classMap.SchemaVersion != 1 ||
            !string.Equals(classMap.ArtifactId, baseId, StringComparison.Ordinal) ||
            classMap.ClassCount != manifest.Model.ClassCount ||
            !HexEquals(
                classMap.BoundSourceModelSha256,
                manifest.Model.SourceModelSha256) ||
            classMap.Classes.Length != classMap.ClassCount)
        {
            throw new ModelPackageException(
                "通用分类器类别表与模型版本不匹配。");
        }

        // Ordinal set, so names differing only in case count as distinct.
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Entry i must carry index i: [{0,"a"},{1,"b"}] passes, while the same entries in reverse
        // order fail at i = 0 because the first index is 1.
        for (var i = 0; i < classMap.Classes.Length; i++)
        {
            if (classMap.Classes[i].Index != i ||
                string.IsNullOrWhiteSpace(classMap.Classes[i].Name) ||
                !names.Add(classMap.Classes[i].Name))
            {
                throw new ModelPackageException(
                    $"通用分类器类别表索引或名称无效：{i}");
            }
        }

        // Stored hashes are lowercase; the model path is resolved again so the returned path is
        // the checked absolute path.
        var artifact = new VerifiedModelArtifact(
            approval.ArtifactId,
            ModelTask.Classify,
            ResolveInsideRoot(rootPath, modelPath),
            modelEntry.SizeBytes,
            NormalizeSha256(modelEntry.Sha256),
            NormalizeSha256(manifest.Model.SourceModelSha256),
            manifest.Model.ClassCount,
            [.. classMap.Classes],
            manifest.Model.InputContract,
            manifest.Model.OutputContract,
            [],
            null,
            null,
            default,
            null);
        // The approval hash comes from reading the approval file a second time, while the manifest
        // hash uses the bytes already parsed.
        return new VerifiedGeneralClassifierVersion(
            manifest.PackageId,
            rootPath,
            ComputeSha256(manifestBytes),
            ComputeSha256File(approvalPath),
            labelPathFull,
            NormalizeSha256(labelEntry.Sha256),
            artifact);
    }

    /// <summary>
    /// Both documents must use schema 1, name the same package id and carry the exact approved
    /// status string; all comparisons are ordinal and case-sensitive.
    /// </summary>
    private static void VerifyIdentity(
        GeneralClassifierApproval approval,
        GeneralClassifierManifest manifest)
    {
        if (approval.SchemaVersion != 1 || manifest.SchemaVersion != 1)
        {
            throw new ModelPackageException("不支持的通用分类模型包 schema。");
        }

        if (!string.Equals(
                approval.PackageId,
                manifest.PackageId,
                StringComparison.Ordinal) ||
            !string.Equals(
                approval.Status,
                ApprovedStatus,
                StringComparison.Ordinal) ||
            !string.Equals(
                manifest.Status,
                ApprovedStatus,
                StringComparison.Ordinal))
        {
            throw new ModelPackageException(
                "通用分类器批准清单与包身份或状态不一致。");
        }
    }

    /// <summary>
    /// Links the manifest model block, the two file entries and the approval together: artifact id,
    /// task, class count, dynamic-shape flags on both sides, ONNX hash and size, label map hash and
    /// source model hash must all agree.
    /// </summary>
    private static void VerifyApprovedArtifactIdentity(
        GeneralClassifierApproval approval,
        GeneralClassifierManifest manifest,
        GeneralClassifierFile modelEntry,
        GeneralClassifierFile labelEntry)
    {
        var model = manifest.Model;
        if (!string.Equals(
                model.ArtifactId,
                approval.ArtifactId,
                StringComparison.Ordinal) ||
            !string.Equals(model.Task, "classify", StringComparison.Ordinal) ||
            model.ClassCount <= 0 ||
            model.ClassCount != approval.SourceModel.ClassCount ||
            !model.DynamicBatchHeightWidth ||
            !approval.WindowsArtifact.DynamicBatchHeightWidth ||
            !HexEquals(
                model.OnnxSha256,
                approval.WindowsArtifact.Sha256) ||
            !HexEquals(model.OnnxSha256, modelEntry.Sha256) ||
            modelEntry.SizeBytes != approval.WindowsArtifact.SizeBytes ||
            !HexEquals(
                labelEntry.Sha256,
                approval.WindowsArtifact.LabelMapSha256) ||
            !HexEquals(
                model.SourceModelSha256,
                approval.SourceModel.Sha256))
        {
            throw new ModelPackageException(
                "通用分类器模型、类别表或批准契约不一致。");
        }

        // With ClassCount 1000 the output contract must read exactly "softmax probabilities
        // [batch,1000]"; the input contract only has to be non-blank.
        var expectedOutput =
            $"softmax probabilities [batch,{model.ClassCount}]";
        if (!string.Equals(
                model.OutputContract,
                expectedOutput,
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(model.InputContract))
        {
            throw new ModelPackageException(
                $"通用分类器输出契约必须严格为 [batch,{model.ClassCount}]。");
        }
    }

    private static Dictionary<string, GeneralClassifierFile>
        VerifyEveryFileAndBuildIndex(
            string rootPath,
            IEnumerable<GeneralClassifierFile> files)
    {
        // Keys ignore case, so "Models/A.onnx" and "models/a.onnx" in one manifest count as a
        // duplicate.
        var entriesByPath = new Dictionary<string, GeneralClassifierFile>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var entry in files)
        {
            var relativePath = NormalizeRelativePath(entry.Path);
            if (!entriesByPath.TryAdd(relativePath, entry))
            {
                throw new ModelPackageException(
                    "通用分类模型包存在重复路径：" + relativePath);
            }

            var path = ResolveInsideRoot(rootPath, relativePath);
            var info = new FileInfo(path);
            // The cheaper size comparison runs first, so the hash is computed only when the length
            // matches; a missing file also fails here.
            if (!info.Exists || info.Length != entry.SizeBytes ||
                !HexEquals(ComputeSha256File(path), entry.Sha256))
            {
                throw new ModelPackageException(
                    "通用分类模型包文件校验失败：" + relativePath);
            }
        }

        return entriesByPath;
    }

    /// <summary>
    /// Enumerates every file under the root, including subdirectories, and removes each from the
    /// expected set. A file not in the set is undeclared; anything left over at the end was
    /// declared but not found on disk.
    /// </summary>
    private static void RejectUndeclaredFiles(
        string rootPath,
        IEnumerable<string> declaredPaths)
    {
        var expected = new HashSet<string>(
            declaredPaths, StringComparer.OrdinalIgnoreCase)
        {
            ManifestPath,
        };
        foreach (var path in Directory.EnumerateFiles(
                     rootPath, "*", SearchOption.AllDirectories))
        {
            var relativePath = NormalizeRelativePath(
                Path.GetRelativePath(rootPath, path));
            if (!expected.Remove(relativePath))
            {
                throw new ModelPackageException(
                    "通用分类模型包包含未登记文件：" + relativePath);
            }
        }

        if (expected.Count != 0)
        {
            throw new ModelPackageException(
                "通用分类模型包缺少登记文件。");
        }
    }

    /// <summary>
    /// Despite the parameter name, any file path is accepted; the whole file is read into memory,
    /// so empty files and files over int.MaxValue bytes throw.
    /// </summary>
    internal static string ComputeSha256File(string packageRoot)
    {
        var rootPath = Path.GetFullPath(packageRoot);
        return ComputeSha256(RejectReparsePointsAndReadBytes(rootPath));
    }

    /// <summary>
    /// Normalizes the path, resolves it under the root and requires the result to start with the
    /// root plus one separator. For root "C:\pkg", the sibling "C:\pkg2\x" fails that prefix test.
    /// Each existing component from the root down is then checked for a reparse point.
    /// </summary>
    private static string ResolveInsideRoot(string rootPath, string relativePath)
    {
        relativePath = NormalizeRelativePath(relativePath);
        var fullPath = Path.GetFullPath(Path.Combine(
            rootPath,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Appending the separator stops a sibling directory sharing the root's name as a prefix
        // from passing; the comparison ignores case.
        var rootWithSeparator = rootPath +
            Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(
                rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new ModelPackageException(
                "通用分类模型包路径越界。");
        }

        var current = rootPath;
        foreach (var part in relativePath.Split('/'))
        {
            current = Path.Combine(current, part);
            // Components that don't exist are skipped; a missing file is caught later by the
            // callers' existence or open checks.
            if (File.Exists(current) || Directory.Exists(current))
            {
                RejectReparsePoint(current, relativePath);
            }
        }

        return fullPath;
    }

    /// <summary>
    /// Accepts either slash style and returns forward slashes only. Rooted paths are rejected, and
    /// so is any empty, "." or ".." segment, so "a//b", "/a", "a/" and "../x" all throw.
    /// </summary>
    private static string NormalizeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) ||
            Path.IsPathRooted(relativePath))
        {
            throw new ModelPackageException(
                "通用分类模型包相对路径无效。");
        }

        var normalized = relativePath.Replace('\\', '/');
        if (normalized.Split('/').Any(
                static part => part is "" or "." or ".."))
        {
            throw new ModelPackageException(
                "通用分类模型包相对路径无效。");
        }

        return normalized;
    }

    /// <summary>
    /// Opens read-only with read sharing and reads the exact length. A zero-length file, or one too
    /// large for a single array, throws before allocation.
    /// </summary>
    private static byte[] RejectReparsePointsAndReadBytes(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > int.MaxValue)
        {
            throw new ModelPackageException(
                "通用分类模型包文件大小无效：" + path);
        }

        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// A JSON null literal deserializes to null and is reported as empty. Syntax and type errors
    /// are wrapped with the label and path, keeping the JsonException as inner exception.
    /// </summary>
    private static T Parse<T>(byte[] bytes, string path, string label)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, JsonOptions) ??
                throw new ModelPackageException(
                    label + "为空：" + path);
        }
        catch (JsonException exception)
        {
            throw new ModelPackageException(
                "无法解析" + label + "：" + path, exception);
        }
    }

    /// <summary>
    /// Requires exactly 64 ASCII hex digits in either case and returns them lowercased; null, empty
    /// or wrong-length input throws rather than returning.
    /// </summary>
    private static string NormalizeSha256(string? value)
    {
        if (value is null || value.Length != 64 ||
            !value.All(char.IsAsciiHexDigit))
        {
            throw new ModelPackageException("SHA-256 格式无效。");
        }
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Because both sides pass through NormalizeSha256, a malformed hash throws instead of
    /// comparing false; the decoded 32-byte values are compared in fixed time.
    /// </summary>
    private static bool HexEquals(string left, string right) =>
        CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(NormalizeSha256(left)),
            Convert.FromHexString(NormalizeSha256(right)));

    private static string ComputeSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The relative path is used only in the message; the root check passes an empty one.
    /// </summary>
    private static void RejectReparsePoint(string path, string relativePath)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new ModelPackageException(
                "通用分类模型包不允许 reparse point：" + relativePath);
        }
    }

    /// <summary>
    /// Absent fields keep these defaults (empty strings, zero, false), which then fail the identity
    /// and hash checks instead of passing silently.
    /// </summary>
    private sealed class GeneralClassifierApproval
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("package_id")]
        public string PackageId { get; init; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; init; } = string.Empty;

        [JsonPropertyName("artifact_id")]
        public string ArtifactId { get; init; } = string.Empty;

        [JsonPropertyName("source_model")]
        public ApprovalSourceModel SourceModel { get; init; } = new();

        [JsonPropertyName("windows_artifact")]
        public ApprovalWindowsArtifact WindowsArtifact { get; init; } = new();
    }

    private sealed class ApprovalSourceModel
    {
        [JsonPropertyName("sha256")]
        public string Sha256 { get; init; } = string.Empty;

        [JsonPropertyName("class_count")]
        public int ClassCount { get; init; }
    }

    private sealed class ApprovalWindowsArtifact
    {
        [JsonPropertyName("sha256")]
        public string Sha256 { get; init; } = string.Empty;

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; init; }

        [JsonPropertyName("label_map_sha256")]
        public string LabelMapSha256 { get; init; } = string.Empty;

        [JsonPropertyName("dynamic_batch_height_width")]
        public bool DynamicBatchHeightWidth { get; init; }
    }

    /// <summary>
    /// Files lists every package file except this manifest, each with the size and hash that
    /// VerifyEveryFileAndBuildIndex checks.
    /// </summary>
    private sealed class GeneralClassifierManifest
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; }

        [JsonPropertyName("package_id")]
        public string PackageId { get; init; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; init; } = string.Empty;

        [JsonPropertyName("model")]
        public GeneralClassifierModel Model { get; init; } = new();

        [JsonPropertyName("files")]
        public GeneralClassifierFile[] Files { get; init; } = [];
    }

    private sealed class GeneralClassifierModel
    {
        [JsonPropertyName("artifact_id")]
        public string ArtifactId { get; init; } = string.Empty;

        [JsonPropertyName("task")]
        public string Task { get; init; } = string.Empty;

        [JsonPropertyName("class_count")]
        public int ClassCount { get; init; }

        [JsonPropertyName("source_model_sha256")]
        public string SourceModelSha256 { get; init; } = string.Empty;

        [JsonPropertyName("onnx_sha256")]
        public string OnnxSha256 { get; init; } = string.Empty;

        [JsonPropertyName("dynamic_batch_height_width")]
        public bool DynamicBatchHeightWidth { get; init; }

        [JsonPropertyName("input_contract")]
        public string InputContract { get; init; } = string.Empty;

        [JsonPropertyName("output_contract")]
        public string OutputContract { get; init; } = string.Empty;
    }

    /// <summary>
    /// Path is relative to the package root in either slash style and is normalized before use.
    /// </summary>
    private sealed class GeneralClassifierFile
    {
        [JsonPropertyName("path")]
        public string Path { get; init; } = string.Empty;

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; init; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; init; } = string.Empty;
    }
}
