/*
 * Checks a set of already-decrypted package files held in memory against two JSON manifests and
 * returns a verified package of model artifacts. Load normalizes every path and parses the
 * approval and payload manifests. It ties the two manifests together by schema, status, scope,
 * package id and the payload manifest's SHA-256, then checks each listed file's size and hash and
 * requires the supplied file set to match the listing exactly. Each approved model is then
 * cross-checked against its payload entry and bound to a class table found by naming convention.
 * Failures raise ModelPackageException, and once copies of file bytes exist, any failure zeroes
 * them before rethrowing.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrineVel.Inference.ModelPackages;

public static class InMemoryModelPackageLoader
{
    public const string ApprovalFileName = "approval.json";
    public const string PayloadManifestFileName = "package-manifest.json";

    private const string MacValidatedWindowsPending = "mac-validated-windows-pending";
    private const string WindowsTechnicalPrototypeOnlyScope = "internal-windows-technical-prototype-only";
    private const string TechnicalPrototypeOnlyStatus = "internal-technical-prototype-only";
    /// <summary>
    /// Property-name matching is case-sensitive, so a JSON key that differs only in case is not
    /// bound and leaves that property at its default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Verifies fixed files from RAM only; does not click, capture, open handles, inject, hook, or persist.</summary>
    public static VerifiedModelPackage Load(IReadOnlyDictionary<string, ReadOnlyMemory<byte>> decryptedFiles)
    {
        ArgumentNullException.ThrowIfNull(decryptedFiles);
        // Keys are normalized before lookup and compared ignoring case, so "Models\A.onnx" and
        // "models/a.onnx" collide; ToDictionary then throws ArgumentException for the duplicate.
        var files = decryptedFiles.ToDictionary(kvp => NormalizeRelativePath(kvp.Key), kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
        if (!files.TryGetValue(ApprovalFileName, out var approvalBytes) ||
            !files.TryGetValue(PayloadManifestFileName, out var payloadManifestBytes))
        {
            throw new ModelPackageException("内存模型包缺少批准清单或包内清单。");
        }

        var approval = Deserialize<ApprovalManifest>(approvalBytes.Span, "批准清单");
        var payload = Deserialize<PayloadManifest>(payloadManifestBytes.Span, "包内清单");
        // Both outer manifests are validated before any payload file is hashed.
        ValidateOuterManifests(approval, payload, payloadManifestBytes.Span);

        var payloadByPath = new Dictionary<string, PayloadFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in payload.Files)
        {
            var path = NormalizeRelativePath(item.Path);
            // A failed TryAdd means the manifest lists the same path twice, and a failed
            // TryGetValue means a listed file was not supplied; both report the same error.
            if (!payloadByPath.TryAdd(path, item) || !files.TryGetValue(path, out var bytes))
            {
                throw new ModelPackageException("内存模型包文件缺失或重复：" + path);
            }

            ValidateContentHash(path, bytes.Span, item.SizeBytes, item.Sha256);
        }

        // The allowed set is every listed payload path plus the two manifest files. An input of
        // approval, manifest, one model and an extra notes.txt gives four keys against three
        // names, so SetEquals fails.
        var expectedNames = new HashSet<string>(payloadByPath.Keys, StringComparer.OrdinalIgnoreCase)
        {
            ApprovalFileName,
            PayloadManifestFileName,
        };
        if (!expectedNames.SetEquals(files.Keys))
        {
            throw new ModelPackageException("内存模型包包含未登记文件或缺少文件。");
        }

        // Each verified file gets its own array copy via ToArray, so the zeroing in the catch
        // block clears these copies and not the caller's buffers.
        var verifiedFiles = payloadByPath.ToImmutableDictionary(
            kvp => kvp.Key,
            kvp => new VerifiedPackageFile(
                kvp.Key,
                files[kvp.Key].ToArray(),
                NormalizeSha256(kvp.Value.Sha256)
            ),
            StringComparer.OrdinalIgnoreCase);
        // Artifact ids are compared case-sensitively, unlike file paths.
        var artifacts = ImmutableDictionary.CreateBuilder<string, VerifiedModelArtifact>(StringComparer.Ordinal);
        // Everything after the copies are made runs inside this try, so any exception, including
        // from parsing the task or a missing contract, clears the copied bytes.
        try
        {
            foreach (var model in approval.Models)
            {
                var path = NormalizeRelativePath(model.RelativePath);
                if (!payloadByPath.TryGetValue(path, out var payloadModel))
                {
                    throw new ModelPackageException("包内清单缺少批准模型：" + path);
                }

                ValidateModelContract(model, payloadModel);
                // The class table's bytes are re-hashed inside LoadClassTable, not only trusted
                // from the earlier pass.
                var classTable = LoadClassTable(model, payloadByPath, verifiedFiles);
                var bytes = verifiedFiles[path].MemoryBytes ?? throw new InvalidOperationException();
                // A second approval entry with the same ArtifactId makes TryAdd fail.
                if (!artifacts.TryAdd(model.ArtifactId, new VerifiedModelArtifact(
                        model.ArtifactId,
                        ParseTask(model.Task),
                        bytes,
                        NormalizeSha256(model.Sha256),
                        NormalizeSha256(model.SourceModelSha256),
                        model.ClassCount,
                        classTable,
                        payloadModel.Input ?? throw new ModelPackageException("模型缺少输入契约。"),
                        payloadModel.Output ?? throw new ModelPackageException("模型缺少输出契约。"),
                        [.. payloadModel.SupportedTestedSizes])))
                {
                    throw new ModelPackageException("批准清单存在重复模型：" + model.ArtifactId);
                }
            }

            // An approval manifest with an empty model list fails here, after the copies exist, so
            // the catch clears them.
            if (artifacts.Count == 0)
            {
                throw new ModelPackageException("批准清单没有模型。");
            }

            // The package hash is recomputed from the payload manifest bytes, which already
            // matched the approval's recorded value.
            return new VerifiedModelPackage(
                approval.PackageId,
                NormalizeSha256(HashBytes(payloadManifestBytes.Span)),
                artifacts.ToImmutable(),
                verifiedFiles);
        }
        catch
        {
            // OfType drops null entries and reference-based Distinct makes sure each array is
            // zeroed once.
            foreach (var bytes in verifiedFiles.Values.Select(file => file.MemoryBytes).OfType<byte[]>().Distinct<byte[]>(ReferenceEqualityComparer.Instance))
            {
                CryptographicOperations.ZeroMemory(bytes);
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    private static void ValidateOuterManifests(ApprovalManifest approval, PayloadManifest payload, ReadOnlySpan<byte> payloadBytes)
    {
        // Both manifests must be schema version 1, and the status and scope strings must match
        // exactly, ordinal and case-sensitive.
        if (approval.SchemaVersion != 1 || payload.SchemaVersion != 1 ||
            !string.Equals(approval.Status, MacValidatedWindowsPending, StringComparison.Ordinal) ||
            !string.Equals(approval.Scope, WindowsTechnicalPrototypeOnlyScope, StringComparison.Ordinal) ||
            !string.Equals(payload.Status, TechnicalPrototypeOnlyStatus, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(approval.PackageId) ||
            !string.Equals(approval.PackageId, payload.PackageId, StringComparison.Ordinal))
        {
            throw new ModelPackageException("内存模型包身份、范围或状态无效。");
        }

        // Matching the payload manifest's own hash to the value in the approval manifest binds the
        // two files together.
        ValidateSha(HashBytes(payloadBytes), approval.EquivalenceEvidence.PayloadManifestSha256, "包内清单");
    }

    private static void ValidateModelContract(ApprovalModel model, PayloadFile file)
    {
        // The class count must be positive, and the payload entry must agree with the approval
        // entry on id, task, class count, size and both hashes. The hashes are compared after
        // trimming and lowercasing.
        if (model.ClassCount <= 0 || !string.Equals(file.ArtifactId, model.ArtifactId, StringComparison.Ordinal) ||
            !string.Equals(file.Task, model.Task, StringComparison.Ordinal) ||
            file.ClassCount != model.ClassCount ||
            file.SizeBytes != model.SizeBytes ||
            !EqualsSha(file.Sha256, model.Sha256) || !EqualsSha(file.SourceModelSha256, model.SourceModelSha256))
        {
            throw new ModelPackageException("模型契约与批准清单不一致：" + model.ArtifactId);
        }
    }

    private static ImmutableArray<ModelClass> LoadClassTable(
        ApprovalModel model,
        IReadOnlyDictionary<string, PayloadFile> payloadByPath,
        IReadOnlyDictionary<string, VerifiedPackageFile> memoryFiles)
    {
        if (!model.ArtifactId.EndsWith("-onnx-dynamic", StringComparison.Ordinal))
        {
            throw new ModelPackageException("批准 artifact_id 无法绑定类别表。");
        }

        // For an artifact id such as "det-onnx-dynamic", the suffix is cut to give "det", and the
        // class table is looked up as "labels/det.json".
        var classAssetId = model.ArtifactId[..^"-onnx-dynamic".Length];
        var classPath = "labels/" + classAssetId + ".json";
        if (!payloadByPath.TryGetValue(classPath, out var classPayload) ||
            !memoryFiles.TryGetValue(classPath, out var classFile) ||
            classFile.MemoryBytes == null)
        {
            throw new ModelPackageException("包内清单缺少类别表：" + classPath);
        }

        // This re-hashes the copied bytes against the payload entry before they are parsed.
        ValidateContentHash(classPath, classFile.MemoryBytes, classPayload.SizeBytes, classPayload.Sha256);
        var table = Deserialize<ClassMap>(classFile.MemoryBytes, "类别表 " + classAssetId);
        // The table must name the asset id without the suffix. Its header count and array length
        // must both equal the approved count, and it must be bound to the same source model hash.
        if (table.SchemaVersion != 1 ||
            !string.Equals(table.ArtifactId, classAssetId, StringComparison.Ordinal) ||
            table.ClassCount != model.ClassCount ||
            table.Classes.Length != model.ClassCount ||
            !EqualsSha(table.BoundSourceModelSha256, model.SourceModelSha256))
        {
            throw new ModelPackageException("类别表契约不匹配：" + classAssetId);
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < table.Classes.Length; i++)
        {
            // Entries must appear in order with Index equal to their position, and names must be
            // non-blank and distinct. Indexes 0, 1, 1 fail at position 2.
            if (table.Classes[i].Index != i || string.IsNullOrWhiteSpace(table.Classes[i].Name) || !names.Add(table.Classes[i].Name))
            {
                throw new ModelPackageException($"类别表索引或名称无效：{classAssetId}，位置 {i}");
            }
        }

        return [.. table.Classes];
    }

    private static void ValidateContentHash(string path, ReadOnlySpan<byte> bytes, long expectedSize, string expectedHash)
    {
        // The cheaper size check runs before hashing.
        if (bytes.Length != expectedSize)
        {
            throw new ModelPackageException("内存模型包文件大小不匹配：" + path);
        }

        ValidateSha(HashBytes(bytes), expectedHash, path);
    }

    private static T Deserialize<T>(ReadOnlySpan<byte> bytes, string label)
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(bytes, JsonOptions);
            // A JSON literal null deserializes to null and is reported as empty; JsonException is
            // wrapped, while other exception types pass through unchanged.
            return value ?? throw new ModelPackageException(label + "为空。");
        }
        catch (JsonException ex)
        {
            throw new ModelPackageException("无法解析" + label + "。", ex);
        }
    }

    /// <summary>
    /// Only the exact lowercase task names are accepted.
    /// </summary>
    private static ModelTask ParseTask(string value) => value switch
    {
        "detect" => ModelTask.Detect,
        "classify" => ModelTask.Classify,
        _ => throw new ModelPackageException("不支持的模型任务：" + value),
    };

    private static string NormalizeRelativePath(string path)
    {
        // Any colon is refused, which covers drive-letter forms, alongside blank and rooted paths.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains(':'))
        {
            throw new ModelPackageException("内存模型包路径无效。");
        }

        // Backslashes become forward slashes so that the split below and the dictionary keys use
        // one separator.
        var normalized = path.Replace('\\', '/');
        // Empty segments reject doubled or trailing slashes, and "." or ".." segments block
        // traversal. "models\a.onnx" becomes "models/a.onnx", while "models//a.onnx" is rejected.
        if (normalized.Split('/', StringSplitOptions.None).Any(part => part is "" or "." or ".."))
        {
            throw new ModelPackageException("内存模型包路径无效。");
        }

        return normalized;
    }

    private static string NormalizeSha256(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        // After trimming and lowercasing, the value must be exactly 64 hex characters, the width
        // of a 32-byte digest.
        if (normalized.Length != 64 || normalized.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ModelPackageException("SHA-256 格式无效。");
        }

        return normalized;
    }

    /// <summary>
    /// The lowercase hex form of the 32-byte digest has the 64 characters that NormalizeSha256
    /// expects.
    /// </summary>
    private static string HashBytes(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static void ValidateSha(string actual, string expected, string label)
    {
        if (!EqualsSha(actual, expected))
        {
            throw new ModelPackageException("SHA-256 不匹配：" + label);
        }
    }

    private static bool EqualsSha(string? left, string? right)
    {
        try
        {
            // A null on either side gives false. Otherwise both values are normalized, decoded to
            // bytes and compared in fixed time.
            return left != null && right != null &&
                   CryptographicOperations.FixedTimeEquals(
                       Convert.FromHexString(NormalizeSha256(left)),
                       Convert.FromHexString(NormalizeSha256(right)));
        }
        catch (Exception ex) when (ex is ModelPackageException or FormatException)
        {
            return false;
        }
    }
}
