/*
 * Loads an ONNX model package from a directory and accepts it only if it agrees with a separate
 * approval manifest. Load checks the approval fields, hashes the package manifest against the
 * digest the approval records, and parses it. It then hashes every file the manifest lists,
 * rejects any file on disk that is not listed, and builds one artifact per approved model with a
 * class table tied to that model. VerifiedFileReader is used later, at session time: it reads the
 * bytes again, from memory or disk, checks size and hash once more, and passes them to ONNX
 * Runtime. Checks in both classes report failure as ModelPackageException.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using BrineVel.Inference.Runtime;
using Microsoft.ML.OnnxRuntime;

namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// 加载并验证 ONNX 模型包：批准清单、包内清单、文件哈希与类别表。
/// </summary>
internal static class ModelPackageLoader
{
    /// <summary>
    /// This name is resolved at the package root, and VerifyOrphanFiles always allows it even
    /// though the manifest does not list itself in its own Files.
    /// </summary>
    private const string _payloadManifestFileName = "package-manifest.json";
    /// <summary>
    /// The approval must carry exactly these status and scope strings, and the package manifest
    /// exactly the loadable status. All comparisons are ordinal, so a difference in case or
    /// whitespace is rejected.
    /// </summary>
    private const string _approvedStatus = "mac-validated-windows-pending";
    private const string _approvedScope = "internal-windows-technical-prototype-only";
    private const string _loadableStatus = "internal-technical-prototype-only";

    /// <summary>
    /// Checks run in a fixed order and the first failure throws. The result maps ordinal artifact
    /// ids to verified models, and holds a case-insensitive table of every file the manifest lists.
    /// </summary>
    public static VerifiedModelPackage Load(string packageRoot, string approvalManifestPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(approvalManifestPath);

        // Resolving to an absolute path first lets ResolveInsidePackage compare candidates against
        // a stable prefix.
        var root = Path.GetFullPath(packageRoot);
        if (!Directory.Exists(root)) {
            throw new ModelPackageException($"模型包目录不存在：{root}");
        }
        // ResolveInsidePackage only checks the parts below the root, so the root itself is checked
        // here.
        RejectReparse(root, "模型包根目录");

        // The approval manifest is read from its own path, which may lie outside the package root.
        var approval = Read<ApprovalManifest>(approvalManifestPath, "批准清单");
        ValidateApproval(approval);

        var manifestPath = ResolveInsidePackage(root, _payloadManifestFileName);
        var manifestBytes = ReadAll(manifestPath, "包内清单");
        var manifestSha = Sha256(manifestBytes);
        // The digest is taken over the same byte array that is parsed next, so the parsed content
        // is exactly what the approval's hash covers and the file is not read again in between.
        VerifyHex(manifestSha, approval.EquivalenceEvidence.PayloadManifestSha256, "包内清单");
        var payload = Read<PayloadManifest>(manifestBytes, manifestPath, "包内清单");
        if (payload.SchemaVersion != 1) {
            throw new ModelPackageException($"不支持的包内清单 schema：{payload.SchemaVersion}");
        }
        if (!string.Equals(payload.PackageId, approval.PackageId, StringComparison.Ordinal)) {
            throw new ModelPackageException("批准清单与包内清单的 package_id 不一致。");
        }
        if (!string.Equals(payload.Status, _loadableStatus, StringComparison.Ordinal)) {
            throw new ModelPackageException($"模型包状态不允许加载：{payload.Status}");
        }

        // Every listed file is size-checked and hashed here, including models and class tables.
        // Keys are normalized relative paths that compare case-insensitively.
        var payloadFiles = ReadPayloadFiles(root, payload.Files);
        // Together with the step above, this makes the set of files on disk equal the listed set
        // plus the manifest itself.
        VerifyOrphanFiles(root, payloadFiles.Keys);

        var models = ImmutableDictionary.CreateBuilder<string, VerifiedModelArtifact>(StringComparer.Ordinal);
        // Only approved models become artifacts. A model file that the manifest lists but the
        // approval does not stays a plain verified file.
        foreach (var approvedModel in approval.Models) {
            var task = ParseTask(approvedModel.Task);
            var relative = NormalizeRelative(approvedModel.RelativePath);
            if (!payloadFiles.TryGetValue(relative, out var payloadFile)) {
                throw new ModelPackageException($"包内清单缺少批准模型：{relative}");
            }
            VerifyModelContract(approvedModel, payloadFile);
            var classes = ReadBoundClasses(root, approvedModel, payloadFiles);
            // Duplicate artifact ids are caught by TryAdd. A missing input or output contract
            // throws while the artifact's arguments are being built, before the add is attempted.
            if (!models.TryAdd(
                    approvedModel.ArtifactId,
                    new VerifiedModelArtifact(
                        approvedModel.ArtifactId,
                        task,
                        ResolveInsidePackage(root, relative),
                        approvedModel.SizeBytes,
                        NormalizeSha(approvedModel.Sha256, "模型 SHA-256"),
                        NormalizeSha(approvedModel.SourceModelSha256, "源模型 SHA-256"),
                        approvedModel.ClassCount,
                        classes,
                        payloadFile.Input
                            ?? throw new ModelPackageException($"模型缺少输入契约：{approvedModel.ArtifactId}"),
                        payloadFile.Output
                            ?? throw new ModelPackageException($"模型缺少输出契约：{approvedModel.ArtifactId}"),
                        [.. payloadFile.SupportedTestedSizes])
                )) {
                throw new ModelPackageException($"批准清单存在重复模型：{approvedModel.ArtifactId}");
            }
        }
        // An approval with an empty Models list gets through the loop, so it is rejected here.
        if (models.Count == 0) {
            throw new ModelPackageException("批准清单没有模型。");
        }

        // The NormalizeSha call here stores each hash as trimmed lowercase hex. Keys stay
        // case-insensitive to match ReadPayloadFiles.
        var verifiedFiles = payloadFiles.ToImmutableDictionary(
            kvp => kvp.Key,
            kvp => new VerifiedPackageFile(
                kvp.Key,
                ResolveInsidePackage(root, kvp.Key),
                kvp.Value.SizeBytes,
                NormalizeSha(kvp.Value.Sha256, $"{kvp.Key} SHA-256")),
            StringComparer.OrdinalIgnoreCase);

        return new VerifiedModelPackage(
            approval.PackageId,
            root,
            manifestSha,
            models.ToImmutable(),
            verifiedFiles);
    }

    private static void ValidateApproval(ApprovalManifest approval)
    {
        if (approval.SchemaVersion != 1) {
            throw new ModelPackageException($"不支持的批准清单 schema：{approval.SchemaVersion}");
        }
        if (string.IsNullOrWhiteSpace(approval.PackageId)) {
            throw new ModelPackageException("批准清单缺少 package_id。");
        }
        if (!string.Equals(approval.Status, _approvedStatus, StringComparison.Ordinal)) {
            throw new ModelPackageException($"模型包批准状态不允许 Windows 验证：{approval.Status}");
        }
        if (!string.Equals(approval.Scope, _approvedScope, StringComparison.Ordinal)) {
            throw new ModelPackageException($"模型包范围不允许 Windows 内部原型：{approval.Scope}");
        }
        // This checks the format only and discards the result, so a malformed digest fails before
        // any package file is read.
        NormalizeSha(
            approval.EquivalenceEvidence.PayloadManifestSha256,
            "包内清单 SHA-256");
    }

    /// <summary>
    /// Paths are registered before the disk checks, so a duplicate is reported even if the file is
    /// also missing. Because keys compare case-insensitively, "A.onnx" and "a.onnx" count as
    /// duplicates.
    /// </summary>
    private static Dictionary<string, PayloadFile> ReadPayloadFiles(
        string root,
        IEnumerable<PayloadFile> entries)
    {
        var files = new Dictionary<string, PayloadFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries) {
            var relative = NormalizeRelative(entry.Path);
            if (!files.TryAdd(relative, entry)) {
                throw new ModelPackageException($"包内清单存在重复路径：{relative}");
            }
            var fullPath = ResolveInsidePackage(root, relative);
            var info = new FileInfo(fullPath);
            if (!info.Exists) {
                throw new ModelPackageException($"模型包文件缺失：{relative}");
            }
            RejectReparse(fullPath, relative);
            // A cheap size check runs before the streamed hash, so a file of the wrong length is
            // never hashed.
            if (info.Length != entry.SizeBytes) {
                throw new ModelPackageException(
                    $"模型包文件大小不匹配：{relative}，期望 {entry.SizeBytes}，实际 {info.Length}");
            }
            VerifyHex(Sha256(fullPath), entry.Sha256, relative);
        }
        return files;
    }

    /// <summary>
    /// Each file found on disk is removed from the allowed set. An unlisted file such as a stray
    /// "notes.txt" throws, and any entry left over afterward is listed but absent on disk.
    /// </summary>
    private static void VerifyOrphanFiles(string root, IEnumerable<string> allowed)
    {
        var allowedSet = new HashSet<string>(allowed, StringComparer.OrdinalIgnoreCase) {
            _payloadManifestFileName,
        };
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
            var relative = NormalizeRelative(Path.GetRelativePath(root, file));
            if (!allowedSet.Remove(relative)) {
                throw new ModelPackageException($"模型包包含未登记文件：{relative}");
            }
        }
        if (allowedSet.Count > 0) {
            throw new ModelPackageException(
                $"模型包缺少文件：{string.Join(", ", allowedSet.Order())}");
        }
    }

    /// <summary>
    /// Every field must match between the approval and the package entry. HashEquals ignores case
    /// and surrounding whitespace and treats a malformed or null hash as a mismatch. A class count
    /// that is zero or below is rejected only after the fields agree.
    /// </summary>
    private static void VerifyModelContract(ApprovalModel approved, PayloadFile payload)
    {
        if (!string.Equals(payload.ArtifactId, approved.ArtifactId, StringComparison.Ordinal)
            || !string.Equals(payload.Task, approved.Task, StringComparison.Ordinal)
            || payload.ClassCount != approved.ClassCount
            || !HashEquals(payload.Sha256, approved.Sha256)
            || !HashEquals(payload.SourceModelSha256, approved.SourceModelSha256)
            || payload.SizeBytes != approved.SizeBytes) {
            throw new ModelPackageException($"模型契约与批准清单不一致：{approved.ArtifactId}");
        }
        if (approved.ClassCount <= 0) {
            throw new ModelPackageException($"模型类别数无效：{approved.ArtifactId}");
        }
    }

    /// <summary>
    /// Example: artifact id "leaf-onnx-dynamic" gives stem "leaf" and class table
    /// "labels/leaf.json". The lookup is case-insensitive, like the payload dictionary.
    /// </summary>
    private static ImmutableArray<ModelClass> ReadBoundClasses(
        string root,
        ApprovalModel approved,
        IReadOnlyDictionary<string, PayloadFile> payloadFiles)
    {
        // 类别表由 artifact_id 静态绑定到自身模型。不接受模型同目录中的人工字段，
        // 避免把另一个模型的类别表接到这个模型上。
        const string suffix = "-onnx-dynamic";
        if (!approved.ArtifactId.EndsWith(suffix, StringComparison.Ordinal)) {
            throw new ModelPackageException($"无法从批准 artifact_id 绑定类别表：{approved.ArtifactId}");
        }

        var stem = approved.ArtifactId[..^suffix.Length];
        var classMapRelative = $"labels/{stem}.json";
        if (!payloadFiles.TryGetValue(classMapRelative, out var payload)) {
            throw new ModelPackageException($"包内清单缺少类别表：{classMapRelative}");
        }
        var path = ResolveInsidePackage(root, classMapRelative);
        // The file was already hashed in ReadPayloadFiles. It is hashed again here over the exact
        // bytes about to be parsed.
        var bytes = ReadAll(path, $"类别表 {stem}");
        if (bytes.LongLength != payload.SizeBytes) {
            throw new ModelPackageException($"类别表大小校验失败：{classMapRelative}");
        }
        VerifyHex(Sha256(bytes), payload.Sha256, classMapRelative);
        var classMap = Read<ClassMap>(bytes, path, $"类别表 {stem}");
        // The class table names the stem, not the full artifact id. Its declared count, its actual
        // length and the source-model hash must all match the approval.
        if (classMap.SchemaVersion != 1
            || !string.Equals(classMap.ArtifactId, stem, StringComparison.Ordinal)
            || classMap.ClassCount != approved.ClassCount
            || !HashEquals(classMap.BoundSourceModelSha256, approved.SourceModelSha256)
            || classMap.Classes.Length != approved.ClassCount) {
            throw new ModelPackageException($"类别表契约不匹配：{stem}");
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        // Each entry's Index must equal its position, and names must be non-blank and unique under
        // ordinal comparison. For example, indices 0 and 2 fail at position 1.
        for (var index = 0; index < classMap.Classes.Length; index++) {
            var item = classMap.Classes[index];
            if (item.Index != index
                || string.IsNullOrWhiteSpace(item.Name)
                || !names.Add(item.Name)) {
                throw new ModelPackageException($"类别表索引或名称无效：{stem}，位置 {index}");
            }
        }
        return [.. classMap.Classes];
    }

    /// <summary>
    /// File and JSON errors are wrapped with the description, and ModelPackageException passes
    /// through unchanged.
    /// </summary>
    private static T Read<T>(string path, string description)
    {
        try {
            return Read<T>(ReadAll(path, description), path, description);
        } catch (ModelPackageException) {
            throw;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            throw new ModelPackageException($"无法读取{description}：{path}", ex);
        }
    }

    /// <summary>
    /// A JSON document that is the literal null deserializes to null and is rejected as empty.
    /// </summary>
    private static T Read<T>(byte[] bytes, string path, string description)
    {
        try {
            return JsonSerializer.Deserialize<T>(bytes, _jsonOptions)
                ?? throw new ModelPackageException($"{description}为空：{path}");
        } catch (ModelPackageException) {
            throw;
        } catch (JsonException ex) {
            throw new ModelPackageException($"无法解析{description}：{path}", ex);
        }
    }

    /// <summary>
    /// Only the exact lowercase strings are accepted. A missing or differently cased task throws.
    /// </summary>
    private static ModelTask ParseTask(string task)
    {
        return task switch {
            "detect" => ModelTask.Detect,
            "classify" => ModelTask.Classify,
            _ => throw new ModelPackageException($"不支持或未显式声明的模型任务：{task}"),
        };
    }

    /// <summary>
    /// The candidate must start with the root followed by a separator, so a sibling directory such
    /// as "root2" does not pass as being inside "root". Then each existing component from the root
    /// down is checked: "models/a.onnx" checks root/models and then root/models/a.onnx.
    /// </summary>
    private static string ResolveInsidePackage(string root, string relative)
    {
        var normalized = NormalizeRelative(relative);
        var candidate = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) {
            throw new ModelPackageException($"模型包路径越界：{relative}");
        }
        // 禁止在最终文件和每一级父目录上使用 reparse point，避免逃出校验根。
        var current = root;
        foreach (var component in normalized.Split('/')) {
            current = Path.Combine(current, component);
            if (File.Exists(current) || Directory.Exists(current)) {
                RejectReparse(current, relative);
            }
        }
        return candidate;
    }

    private static void RejectReparse(string path, string description)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
            throw new ModelPackageException($"模型包不允许 reparse point：{description}");
        }
    }

    /// <summary>
    /// Backslashes become forward slashes. Rooted paths and empty, "." or ".." components are
    /// rejected, so "a\\b" becomes "a/b" while "a//b", "/a" and "a/../b" throw.
    /// </summary>
    private static string NormalizeRelative(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value)) {
            throw new ModelPackageException($"无效相对路径：{value}");
        }
        var normalized = value.Replace('\\', '/');
        if (normalized.Split('/').Any(component => component is "" or "." or "..")) {
            throw new ModelPackageException($"无效相对路径：{value}");
        }
        return normalized;
    }

    /// <summary>
    /// The file is streamed rather than loaded whole. The output is 64 lowercase hex characters,
    /// the same form NormalizeSha produces.
    /// </summary>
    private static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string Sha256(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// A single array holds the whole file, so lengths above int.MaxValue are refused. ReadExactly
    /// fills the uninitialized buffer completely or throws EndOfStreamException, which is an
    /// IOException and gets wrapped.
    /// </summary>
    private static byte[] ReadAll(string path, string description)
    {
        try {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            if (stream.Length > int.MaxValue) {
                throw new ModelPackageException($"{description}过大：{path}");
            }
            var bytes = GC.AllocateUninitializedArray<byte>((int)stream.Length);
            stream.ReadExactly(bytes);
            return bytes;
        } catch (ModelPackageException) {
            throw;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            throw new ModelPackageException($"无法读取{description}：{path}", ex);
        }
    }

    /// <summary>
    /// The expected value is normalized first, so uppercase or padded hex is accepted. The decoded
    /// bytes are compared with a fixed-time comparison.
    /// </summary>
    private static void VerifyHex(string actual, string? expected, string description)
    {
        var normalizedExpected = NormalizeSha(expected!, $"{description} SHA-256");
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(actual),
                Convert.FromHexString(normalizedExpected))) {
            throw new ModelPackageException(
                $"SHA-256 不匹配：{description}，期望 {normalizedExpected}，实际 {actual}");
        }
    }

    /// <summary>
    /// Unlike VerifyHex, this returns false instead of throwing when either value is null or not a
    /// well-formed digest.
    /// </summary>
    private static bool HashEquals(string? left, string? right)
    {
        if (left is null || right is null) {
            return false;
        }
        try {
            var leftBytes = Convert.FromHexString(NormalizeSha(left, "SHA-256"));
            var rightBytes = Convert.FromHexString(NormalizeSha(right, "SHA-256"));
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        } catch (ModelPackageException) {
            return false;
        }
    }

    /// <summary>
    /// Trims and lowercases, then requires exactly 64 hex digits. For example, a 63-character value
    /// or one containing "g" throws.
    /// </summary>
    private static string NormalizeSha(string value, string description)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.Length != 64 || normalized.Any(ch => !Uri.IsHexDigit(ch))) {
            throw new ModelPackageException($"{description}格式无效。");
        }
        return normalized;
    }

    /// <summary>
    /// JSON property names must match case exactly.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
    };
}

/// <summary>
/// Runs at use time, after Load, and checks size and hash again, so a file changed on disk since
/// Load is refused.
/// </summary>
internal static class VerifiedFileReader
{
    /// <summary>
    /// The session is built from the verified byte array rather than from the path. The tensor
    /// contract is checked only when one is attached. On failure the session is disposed, and in
    /// every case the buffer is zeroed on exit.
    /// </summary>
    public static InferenceSession CreateOrtSession(VerifiedPackageFile file)
    {
        var bytes = Read(file);
        InferenceSession? session = null;
        try {
            using var options = new SessionOptions();
            OrtThreadingPolicy.Apply(options, InferenceProvider.Cpu);
            session = new InferenceSession(bytes, options);
            if (file.TensorContract is { } contract) {
                OrtModelSession.ValidateTensorContract(session, contract, file.RelativePath);
            }
            return session;
        } catch {
            session?.Dispose();
            throw;
        } finally {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// In-memory bytes take priority over the file path when both are available.
    /// </summary>
    public static byte[] Read(VerifiedModelArtifact model)
    {
        return model.MemoryBytes is { } bytes
            ? Verify(bytes, model.SizeBytes, model.Sha256, model.ArtifactId)
            : Read(model.FilePath, model.SizeBytes, model.Sha256, model.ArtifactId);
    }

    public static byte[] Read(VerifiedPackageFile file)
    {
        return file.MemoryBytes is { } bytes
            ? Verify(bytes, file.SizeBytes, file.Sha256, file.RelativePath)
            : Read(file.FullPath, file.SizeBytes, file.Sha256, file.RelativePath);
    }

    /// <summary>
    /// Returns a copy, so when CreateOrtSession zeroes its buffer the MemoryBytes held by the
    /// artifact or file stay intact.
    /// </summary>
    private static byte[] Verify(byte[] bytes, long size, string sha256, string description)
    {
        VerifyHash(bytes, size, sha256, description);
        return [.. bytes];
    }

    /// <summary>
    /// Length is checked before hashing. FromHexString accepts either case, so an uppercase digest
    /// also decodes.
    /// </summary>
    internal static void VerifyHash(byte[] bytes, long size, string sha256, string description)
    {
        if (bytes.LongLength != size) {
            throw new ModelPackageException($"内存模型大小校验失败：{description}");
        }
        var actual = SHA256.HashData(bytes);
        var expected = Convert.FromHexString(sha256);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected)) {
            throw new ModelPackageException($"内存模型 SHA-256 校验失败：{description}");
        }
    }

    /// <summary>
    /// Existence, reparse status and size are checked before the file is opened, and the size must
    /// also fit in one array. VerifyHash then checks length again against the bytes actually read.
    /// On any failure the partly filled buffer is zeroed before the exception propagates.
    /// </summary>
    private static byte[] Read(string path, long size, string sha256, string description)
    {
        var info = new FileInfo(path);
        if (!info.Exists) {
            throw new ModelPackageException($"已验证文件已丢失：{description}");
        }
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) {
            throw new ModelPackageException($"已验证文件被替换为 reparse point：{description}");
        }
        if (info.Length != size || info.Length > int.MaxValue) {
            throw new ModelPackageException($"会话创建前文件大小校验失败：{description}");
        }
        byte[]? data = null;
        try {
            using (var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read)) {
                data = GC.AllocateUninitializedArray<byte>((int)stream.Length);
                stream.ReadExactly(data);
            }

            VerifyHash(data, size, sha256, description);

            return data;
        } catch {
            if (data is not null) {
                CryptographicOperations.ZeroMemory(data);
            }
            throw;
        }
    }
}
