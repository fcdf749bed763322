/*
 * Keeps the on-disk record of which verified general classifier is active, plus a fallback record,
 * under one state root. Each activation, load or rollback first validates the rollback chain. It
 * then takes an in-process monitor and an exclusive lock file, and copies the first usable chain
 * version into a hash-named snapshot directory before touching the JSON pointer files. Activate
 * also snapshots the candidate, and it moves the active pointer only if the compatibility probe
 * reports DirectML active and every compared sample agrees in Top-1 and Top-5 order. Loading
 * rebuilds a version object from the snapshot, re-hashing its files and cross-checking the label
 * map against the stored record.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// Atomically activates a verified general classifier by copying both files into an immutable
/// content-addressed snapshot under the state root.  Future ONNX sessions target
/// the snapshot, never the caller's source paths.
/// </summary>
public sealed class GeneralClassifierActivationStore
{
    /// <summary>
    /// Written into every state record. ValidateState rejects any record with a different value, so
    /// changing it makes existing pointer files fail to load, and LoadActiveOrRollback then
    /// overwrites them with the rollback baseline.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Pointer to the current snapshot record. In every write sequence it is replaced after the
    /// previous-file record.
    /// </summary>
    private const string ActiveFile = "active-general-classifier.json";
    /// <summary>
    /// Holds the rollback baseline record. This class writes it but never reads it back.
    /// </summary>
    private const string PreviousFile = "previous-general-classifier.json";
    /// <summary>
    /// Approval manifest digests accepted by the public constructor. They are copied into a
    /// case-insensitive set, so hex case does not matter.
    /// </summary>
    private static readonly HashSet<string> DefaultTrustedApprovalSha256 =
    [
        "37a83eb82b62b38e19e846252124c785dc89ed0fc32c5fa19dc6fb46ca46618c",
        "b5ac831596942d4879dfc4d1d6124b5a6ab49b42050571a50c697ad158f7a5fd",
        "93906baa400dce6c53428c7af9a81ee2bd2f4da2765b5552b708a65d4010b3a1",
        "a5ef2e6fadb8904178fb5a465034a982880a7c6a76a609705cb8e2ca67c91a5b",
    ];

    /// <summary>
    /// Normalized absolute root. The lock file, both pointer files and the versions directory all
    /// live directly beneath it.
    /// </summary>
    private readonly string _stateRoot;
    /// <summary>
    /// Serializes callers on this instance; the lock file held by StateLock covers other instances
    /// and processes.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _trustedApprovalSha256;
    /// <summary>
    /// Invoked once per Activate on the candidate loaded back from its snapshot. Its counts decide
    /// whether the active pointer moves.
    /// </summary>
    private readonly Func<VerifiedModelArtifact, GeneralClassifierCompatibilityResult> _compatibilityProbe;

    /// <summary>
    /// Uses the built-in allowlist and the real CPU/DirectML probe.
    /// </summary>
    public GeneralClassifierActivationStore(string stateRoot)
        : this(
            stateRoot,
            DefaultTrustedApprovalSha256,
            GeneralClassifierCompatibilityProbe.VerifyCpuAndDirectMl)
    {
    }

    internal GeneralClassifierActivationStore(
        string stateRoot,
        IEnumerable<string> trustedApprovalSha256,
        Func<VerifiedModelArtifact, GeneralClassifierCompatibilityResult> compatibilityProbe)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateRoot);
        // GetFullPath resolves relative input against the current directory, and trimming makes
        // "root\" and "root" yield the same value.
        _stateRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stateRoot));
        _trustedApprovalSha256 = new HashSet<string>(
            trustedApprovalSha256,
            StringComparer.OrdinalIgnoreCase);
        // An empty allowlist would make ValidateApprovalManifest reject every version, so
        // construction fails instead.
        if (_trustedApprovalSha256.Count == 0)
        {
            throw new ArgumentException("通用分类器批准 allowlist 不能为空。", nameof(trustedApprovalSha256));
        }
        _compatibilityProbe = compatibilityProbe
            ?? throw new ArgumentNullException(nameof(compatibilityProbe));
    }

    /// <summary>
    /// Wraps the single baseline as a one-element chain, which must then pass the last-element
    /// baseline check.
    /// </summary>
    public GeneralClassifierActivationResult Activate(
        VerifiedGeneralClassifierVersion candidate,
        VerifiedGeneralClassifierVersion v77LastKnownGood)
    {
        return Activate(candidate, [v77LastKnownGood]);
    }

    public GeneralClassifierActivationResult Activate(
        VerifiedGeneralClassifierVersion candidate,
        IReadOnlyList<VerifiedGeneralClassifierVersion> rollbackChain)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Runs before any locking or disk work. Passing the candidate also rejects a chain that
        // reuses the candidate's artifact id.
        ValidateRollbackChain(candidate, rollbackChain);
        lock (_gate)
        {
            // Must precede StateLock.Acquire, because the lock file is created inside the root.
            EnsureRoot();
            using var processLock = StateLock.Acquire(_stateRoot);
            // Persisted outside the try, so a chain with no usable version throws without
            // rewriting either pointer file. Its record is what the catch block restores.
            var rollbackState = PersistFirstUsableRollback(rollbackChain);
            try
            {
                var candidateState = PersistSnapshot(candidate);
                // Reloading from the snapshot means the probe runs against the copied, re-hashed
                // files rather than the caller's source paths.
                var snapshot = LoadSnapshot(candidateState);
                var compatibility = _compatibilityProbe(snapshot.Model);
                // With the default probe, 1 + 2 + 41 = 44 samples are compared, so both match
                // counts must equal 44; a single mismatch fails. The zero check stops an empty
                // comparison from passing.
                if (compatibility.DirectMlActiveProvider != Runtime.InferenceProvider.DirectML
                    || compatibility.ComparedSamples <= 0
                    || compatibility.Top1Matches != compatibility.ComparedSamples
                    || compatibility.Top5OrderMatches != compatibility.ComparedSamples)
                {
                    throw new ModelPackageException("通用分类器 CPU/DirectML 对拍未达到逐样本 Top-1、Top-5 全一致门槛。");
                }

                // Preserve the already-exercised CPU baseline explicitly, then cut the active
                // pointer.  Either failure before the final replace leaves the old active file.
                WriteJsonAtomic(Path.Combine(_stateRoot, PreviousFile), rollbackState);
                WriteJsonAtomic(Path.Combine(_stateRoot, ActiveFile), candidateState);
                // Loads once more so the returned paths point into the snapshot directory.
                return new GeneralClassifierActivationResult(LoadSnapshot(candidateState), compatibility);
            }
            catch
            {
                // Restore the explicit fallback and repair the active pointer to the same
                // verified baseline before leaving the activation lock.
                WriteJsonAtomic(Path.Combine(_stateRoot, PreviousFile), rollbackState);
                // Any failure, including the probe gate, leaves the active pointer on the first
                // usable rollback version rather than on whatever was active before.
                WriteJsonAtomic(Path.Combine(_stateRoot, ActiveFile), rollbackState);
                // Rethrows the original exception after the pointers are rewritten.
                throw;
            }
        }
    }

    /// <summary>
    /// Single-baseline form of the chain overload below.
    /// </summary>
    public VerifiedGeneralClassifierVersion LoadActiveOrRollback(
        VerifiedGeneralClassifierVersion v77LastKnownGood)
    {
        return LoadActiveOrRollback([v77LastKnownGood]);
    }

    public VerifiedGeneralClassifierVersion LoadActiveOrRollback(
        IReadOnlyList<VerifiedGeneralClassifierVersion> rollbackChain)
    {
        // No candidate is involved, so no artifact id is excluded from the chain.
        ValidateRollbackChain(null, rollbackChain);
        lock (_gate)
        {
            EnsureRoot();
            using var processLock = StateLock.Acquire(_stateRoot);
            // Runs on every load, even when the active record is intact, so a chain with no usable
            // version makes loading throw.
            var rollbackState = PersistFirstUsableRollback(rollbackChain);
            var activePath = Path.Combine(_stateRoot, ActiveFile);
            if (File.Exists(activePath))
            {
                try
                {
                    // LoadSnapshot re-hashes both snapshot files, so on-disk tampering or
                    // corruption surfaces here as ModelPackageException.
                    return LoadSnapshot(ReadState(activePath));
                }
                catch (Exception ex) when (ex is ModelPackageException or IOException or JsonException or UnauthorizedAccessException)
                {
                    // Only these four exception types fall back to the baseline; any other type
                    // propagates and leaves the pointer untouched.
                    WriteJsonAtomic(Path.Combine(_stateRoot, PreviousFile), rollbackState);
                    WriteJsonAtomic(activePath, rollbackState);
                }
            }
            else
            {
                // First run, or a deleted pointer: both files are initialized to the baseline.
                WriteJsonAtomic(Path.Combine(_stateRoot, PreviousFile), rollbackState);
                WriteJsonAtomic(activePath, rollbackState);
            }
            return LoadSnapshot(rollbackState);
        }
    }

    /// <summary>
    /// Single-baseline form of RollbackTo.
    /// </summary>
    public VerifiedGeneralClassifierVersion RollbackToV77(
        VerifiedGeneralClassifierVersion v77LastKnownGood)
    {
        return RollbackTo([v77LastKnownGood]);
    }

    /// <summary>
    /// Unconditionally points both records at the first usable chain version, whatever is currently
    /// active.
    /// </summary>
    public VerifiedGeneralClassifierVersion RollbackTo(
        IReadOnlyList<VerifiedGeneralClassifierVersion> rollbackChain)
    {
        ValidateRollbackChain(null, rollbackChain);
        lock (_gate)
        {
            EnsureRoot();
            using var processLock = StateLock.Acquire(_stateRoot);
            var rollbackState = PersistFirstUsableRollback(rollbackChain);
            WriteJsonAtomic(Path.Combine(_stateRoot, PreviousFile), rollbackState);
            WriteJsonAtomic(Path.Combine(_stateRoot, ActiveFile), rollbackState);
            return LoadSnapshot(rollbackState);
        }
    }

    private ActivationState PersistSnapshot(VerifiedGeneralClassifierVersion candidate)
    {
        // Checked before any directory is created or file is copied.
        ValidateApprovalManifest(candidate.ApprovalManifestSha256);
        // The snapshot name is derived from both content hashes, so identical model and label
        // bytes always map to the same directory and a second activation reuses it without copying
        // again as long as its files still verify; otherwise the snapshot is discarded and rebuilt.
        var snapshotName = candidate.Model.Sha256 + "-" + candidate.LabelMapSha256;
        var versionsRoot = Path.Combine(_stateRoot, "versions");
        var snapshotPath = Path.Combine(versionsRoot, snapshotName);
        Directory.CreateDirectory(versionsRoot);

        // An existing directory whose files no longer verify is first renamed to a random name,
        // which frees the hash-named path at once, and is then deleted.
        if (Directory.Exists(snapshotPath) && !SnapshotMatches(snapshotPath, candidate))
        {
            var stale = Path.Combine(versionsRoot, ".stale-" + Guid.NewGuid().ToString("N"));
            Directory.Move(snapshotPath, stale);
            foreach (var file in Directory.GetFiles(stale, "*", SearchOption.AllDirectories))
            {
                // Snapshot files were marked read-only by MakeSnapshotReadOnly, which would
                // otherwise block the recursive delete on Windows.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(stale, recursive: true);
        }
        if (!Directory.Exists(snapshotPath))
        {
            // Files are copied and verified in a random staging directory, then renamed into place
            // in one step. The hash-named directory therefore only appears after both files have
            // been written and verified.
            var incoming = Path.Combine(versionsRoot, ".incoming-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(incoming);
            try
            {
                CopyVerified(candidate.Model.FilePath, Path.Combine(incoming, "model.onnx"), candidate.Model.Sha256);
                CopyVerified(candidate.LabelMapPath, Path.Combine(incoming, "labels.json"), candidate.LabelMapSha256);
                Directory.Move(incoming, snapshotPath);
            }
            finally
            {
                // After a successful move the staging path no longer exists, so this removes only
                // partial copies left by a failed copy or hash check.
                if (Directory.Exists(incoming))
                {
                    Directory.Delete(incoming, recursive: true);
                }
            }
        }

        var state = new ActivationState
        {
            SchemaVersion = SchemaVersion,
            PackageId = candidate.PackageId,
            PackageManifestSha256 = candidate.PackageManifestSha256,
            ApprovalManifestSha256 = candidate.ApprovalManifestSha256,
            ArtifactId = candidate.Model.ArtifactId,
            SourceModelSha256 = candidate.Model.SourceModelSha256,
            ModelSha256 = candidate.Model.Sha256,
            ModelSizeBytes = candidate.Model.SizeBytes,
            LabelMapSha256 = candidate.LabelMapSha256,
            ClassCount = candidate.Model.ClassCount,
            InputContract = candidate.Model.InputContract,
            OutputContract = candidate.Model.OutputContract,
            SnapshotName = snapshotName,
        };
        // Rejects candidates whose metadata is incomplete, for example an output contract without
        // "[batch,N]", before the snapshot is marked read-only and used.
        ValidateState(state);
        // Applied on every call, including when an existing snapshot was reused.
        MakeSnapshotReadOnly(Path.Combine(snapshotPath, "model.onnx"));
        MakeSnapshotReadOnly(Path.Combine(snapshotPath, "labels.json"));
        return state;
    }

    private VerifiedGeneralClassifierVersion LoadSnapshot(ActivationState state)
    {
        ValidateState(state);
        // Rechecked at load time, so a record whose approval digest has since left the allowlist
        // no longer loads.
        ValidateApprovalManifest(state.ApprovalManifestSha256);
        var snapshotPath = ResolveSnapshot(state.SnapshotName);
        var modelPath = Path.Combine(snapshotPath, "model.onnx");
        var labelPath = Path.Combine(snapshotPath, "labels.json");
        // The model is checked by size and hash, the label map by hash only.
        VerifyFile(modelPath, state.ModelSizeBytes, state.ModelSha256, "通用分类模型快照");
        VerifyFile(labelPath, null, state.LabelMapSha256, "通用分类类别表快照");
        ClassMap map;
        try
        {
            map = JsonSerializer.Deserialize<ClassMap>(File.ReadAllBytes(labelPath))
                ?? throw new ModelPackageException("通用分类类别表快照为空。");
        }
        catch (JsonException ex)
        {
            throw new ModelPackageException("通用分类类别表快照无法解析。", ex);
        }
        if (!state.ArtifactId.EndsWith("-onnx-dynamic", StringComparison.Ordinal))
        {
            throw new ModelPackageException("活动通用分类器 artifact_id 无效。");
        }
        // Strips the fixed suffix: "general-cls-v77-onnx-dynamic" becomes "general-cls-v77", which
        // must equal the label map's artifact id.
        var mapArtifact = state.ArtifactId[..^"-onnx-dynamic".Length];
        // The label map must agree with the state record in schema, artifact, class count and
        // bound source-model hash, and must list exactly ClassCount entries.
        if (map.SchemaVersion != 1
            || map.ArtifactId != mapArtifact
            || map.ClassCount != state.ClassCount
            || !SameHash(map.BoundSourceModelSha256, state.SourceModelSha256)
            || map.Classes.Length != state.ClassCount)
        {
            throw new ModelPackageException("活动通用分类器类别表与模型状态不一致。");
        }
        // Each entry's Index must equal its position, and each name must be non-blank and unique
        // under ordinal comparison. Indices 0, 1, 1 fail at position 2.
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < map.Classes.Length; index++)
        {
            if (map.Classes[index].Index != index
                || string.IsNullOrWhiteSpace(map.Classes[index].Name)
                || !seenNames.Add(map.Classes[index].Name))
            {
                throw new ModelPackageException("活动通用分类器类别表索引或名称无效。");
            }
        }

        // The artifact's model path points into the snapshot. The trailing arguments are passed
        // empty, null or default.
        var artifact = new VerifiedModelArtifact(
            state.ArtifactId,
            ModelTask.Classify,
            modelPath,
            state.ModelSizeBytes,
            state.ModelSha256,
            state.SourceModelSha256,
            state.ClassCount,
            [.. map.Classes],
            state.InputContract,
            state.OutputContract,
            [],
            null,
            null,
            default,
            null);

        // The snapshot directory stands in as the package directory, and the label path also
        // points into the snapshot.
        return new VerifiedGeneralClassifierVersion(
            state.PackageId,
            snapshotPath,
            state.PackageManifestSha256,
            state.ApprovalManifestSha256,
            labelPath,
            state.LabelMapSha256,
            artifact);
    }

    /// <summary>
    /// Besides field checks, SnapshotName must equal the model and label digests joined by a
    /// hyphen. Since both are 64 hex characters, a valid name cannot contain path separators.
    /// </summary>
    private void ValidateState(ActivationState state)
    {
        if (state.SchemaVersion != SchemaVersion
            || string.IsNullOrWhiteSpace(state.PackageId)
            || !IsSha256(state.PackageManifestSha256)
            || !IsSha256(state.ApprovalManifestSha256)
            || !IsSha256(state.SourceModelSha256)
            || !IsSha256(state.ModelSha256)
            || !IsSha256(state.LabelMapSha256)
            || state.ModelSizeBytes <= 0
            || state.ClassCount <= 0
            || string.IsNullOrWhiteSpace(state.InputContract)
            || !HasOutput(state.OutputContract, state.ClassCount)
            || state.SnapshotName != state.ModelSha256 + "-" + state.LabelMapSha256)
        {
            throw new ModelPackageException("通用分类器活动状态无效。");
        }
    }

    /// <summary>
    /// The last chain element must have exactly this artifact id and 803 classes; any other
    /// baseline is rejected.
    /// </summary>
    private void ValidateRollbackBaseline(VerifiedGeneralClassifierVersion candidate)
    {
        if (candidate.Model.ArtifactId != "general-cls-v77-onnx-dynamic"
            || candidate.Model.ClassCount != 803)
        {
            throw new ModelPackageException("回滚基线必须是 803 类 general-cls-v77-onnx-dynamic。");
        }
        ValidateApprovalManifest(candidate.ApprovalManifestSha256);
    }

    private void ValidateRollbackChain(
        VerifiedGeneralClassifierVersion? candidate,
        IReadOnlyList<VerifiedGeneralClassifierVersion> chain)
    {
        ArgumentNullException.ThrowIfNull(chain, "rollbackChain");
        if (chain.Count == 0)
        {
            throw new ModelPackageException("通用分类器回滚链不能为空。");
        }
        var seenArtifactIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var version in chain)
        {
            ArgumentNullException.ThrowIfNull(version);
            // Artifact ids are compared ordinally, so ids differing only in case count as
            // distinct.
            if (version.Model.Task != ModelTask.Classify
                || !seenArtifactIds.Add(version.Model.ArtifactId)
                || candidate?.Model.ArtifactId == version.Model.ArtifactId)
            {
                throw new ModelPackageException("通用分类器回滚链包含无效或重复版本。");
            }
            ValidateApprovalManifest(version.ApprovalManifestSha256);
        }
        // Only the final element is held to the baseline rule; earlier elements may be any
        // approved classify version.
        ValidateRollbackBaseline(chain[^1]);
    }

    /// <summary>
    /// Tries the versions in chain order and returns the first one that snapshots successfully. For
    /// a chain [A, v77] whose A source file hashes wrong, v77's record is returned. Exception types
    /// other than the three listed propagate immediately.
    /// </summary>
    private ActivationState PersistFirstUsableRollback(
        IReadOnlyList<VerifiedGeneralClassifierVersion> chain)
    {
        Exception? lastError = null;
        foreach (var version in chain)
        {
            try
            {
                return PersistSnapshot(version);
            }
            catch (Exception ex) when (ex is ModelPackageException or IOException or UnauthorizedAccessException)
            {
                lastError = ex;
            }
        }
        // lastError is null only for an empty chain, which ValidateRollbackChain already rejects.
        throw new ModelPackageException(
            "通用分类器回滚链没有可用版本。",
            lastError ?? new ModelPackageException("回滚链为空或未执行。"));
    }

    private void EnsureRoot()
    {
        Directory.CreateDirectory(_stateRoot);
        // A root that is a junction or symbolic link is refused before any lock or state file is
        // opened.
        if ((File.GetAttributes(_stateRoot) & FileAttributes.ReparsePoint) != 0)
        {
            throw new ModelPackageException("通用分类器状态目录不允许 reparse point。");
        }
    }

    private string ResolveSnapshot(string snapshotName)
    {
        var versionsRoot = Path.Combine(_stateRoot, "versions");
        var fullPath = Path.GetFullPath(Path.Combine(versionsRoot, snapshotName));
        // Appending the separator means "versions" itself and sibling names such as "versions2"
        // fail the prefix test.
        if (!fullPath.StartsWith(Path.GetFullPath(versionsRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ModelPackageException("通用分类器快照路径越界。");
        }
        // The snapshot must exist as a real directory, not a reparse point.
        if (!Directory.Exists(fullPath) || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new ModelPackageException("通用分类器快照不存在或不安全。");
        }
        return fullPath;
    }

    /// <summary>
    /// The source is hashed before copying and the copy is hashed again after. overwrite: false
    /// makes a pre-existing destination throw IOException.
    /// </summary>
    private static void CopyVerified(string source, string destination, string expectedSha256)
    {
        VerifyFile(source, null, expectedSha256, "通用分类器版本源文件");
        File.Copy(source, destination, overwrite: false);
        VerifyFile(destination, null, expectedSha256, "通用分类器版本快照");
    }

    /// <summary>
    /// A null expectedSize skips the length check, leaving only existence and the SHA-256
    /// comparison.
    /// </summary>
    private static void VerifyFile(
        string path,
        long? expectedSize,
        string expectedSha256,
        string label)
    {
        var info = new FileInfo(path);
        if (!info.Exists || (expectedSize.HasValue && info.Length != expectedSize.Value))
        {
            throw new ModelPackageException(label + "大小或存在性校验失败。");
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Convert.FromHexString accepts either hex case, so uppercase and lowercase digests
        // compare equal.
        if (!CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(stream),
            Convert.FromHexString(expectedSha256)))
        {
            throw new ModelPackageException(label + " SHA-256 不匹配。");
        }
    }

    private void ValidateApprovalManifest(string approvalSha256)
    {
        if (!_trustedApprovalSha256.Contains(approvalSha256))
        {
            throw new ModelPackageException(
                "通用分类器批准清单 SHA-256 不在 Windows allowlist：" + approvalSha256);
        }
    }

    /// <summary>
    /// Properties missing from the JSON keep their defaults, empty strings and zeros, which
    /// LoadSnapshot's ValidateState then rejects. A JSON null throws here.
    /// </summary>
    private static ActivationState ReadState(string path)
    {
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<ActivationState>(stream)
            ?? throw new ModelPackageException("通用分类器活动状态为空。");
    }

    private static void WriteJsonAtomic(string destination, ActivationState state)
    {
        // The temporary file sits in the destination directory, so the final File.Move is a rename
        // within one volume.
        var temp = Path.Combine(
            Path.GetDirectoryName(destination)!,
            "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, state, new JsonSerializerOptions { WriteIndented = true });
                // Flushed through to disk before the rename, so the replaced pointer never refers
                // to unwritten content.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            // Reached with the temporary file still present only when serialization or the move
            // failed.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Reports false instead of throwing for missing, resized or mismatched files, so
    /// PersistSnapshot can rebuild the directory.
    /// </summary>
    private static bool SnapshotMatches(string snapshotPath, VerifiedGeneralClassifierVersion candidate)
    {
        try
        {
            VerifyFile(Path.Combine(snapshotPath, "model.onnx"), candidate.Model.SizeBytes, candidate.Model.Sha256, "通用分类模型快照");
            VerifyFile(Path.Combine(snapshotPath, "labels.json"), null, candidate.LabelMapSha256, "通用分类类别表快照");
            return true;
        }
        catch (Exception ex) when (ex is ModelPackageException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void MakeSnapshotReadOnly(string path)
    {
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Whitespace is removed first: "[batch, 10]" becomes "[batch,10]" and matches ClassCount 10,
    /// while "[batch,100]" does not.
    /// </summary>
    private static bool HasOutput(string contract, int classCount)
    {
        var compact = new string(contract.Where(character => !char.IsWhiteSpace(character)).ToArray());
        return compact.Contains("[batch," + classCount + "]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Exactly 64 ASCII hex characters of either case.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Invalid input on either side yields false rather than an exception from FromHexString.
    /// </summary>
    private static bool SameHash(string? left, string right)
    {
        if (!IsSha256(left) || !IsSha256(right))
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left!),
            Convert.FromHexString(right));
    }

    /// <summary>
    /// Holds the lock file open with FileShare.None for as long as the instance lives. Acquire
    /// retries every 25 ms for up to 30 seconds, after which the IOException escapes.
    /// </summary>
    private sealed class StateLock : IDisposable
    {
        private readonly FileStream _stream;

        private StateLock(FileStream stream)
        {
            _stream = stream;
        }

        public static StateLock Acquire(string root)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // The file is never deleted; the open handle itself is the lock.
                    return new StateLock(new FileStream(
                        Path.Combine(root, ".general-classifier-activation.lock"),
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None));
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(25);
                }
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }

    /// <summary>
    /// JSON shape of both pointer files, using snake_case property names.
    /// </summary>
    private sealed class ActivationState
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; init; }
        [JsonPropertyName("package_id")] public string PackageId { get; init; } = string.Empty;
        [JsonPropertyName("package_manifest_sha256")] public string PackageManifestSha256 { get; init; } = string.Empty;
        [JsonPropertyName("approval_manifest_sha256")] public string ApprovalManifestSha256 { get; init; } = string.Empty;
        [JsonPropertyName("artifact_id")] public string ArtifactId { get; init; } = string.Empty;
        [JsonPropertyName("source_model_sha256")] public string SourceModelSha256 { get; init; } = string.Empty;
        [JsonPropertyName("model_sha256")] public string ModelSha256 { get; init; } = string.Empty;
        [JsonPropertyName("model_size_bytes")] public long ModelSizeBytes { get; init; }
        [JsonPropertyName("label_map_sha256")] public string LabelMapSha256 { get; init; } = string.Empty;
        [JsonPropertyName("class_count")] public int ClassCount { get; init; }
        [JsonPropertyName("input_contract")] public string InputContract { get; init; } = string.Empty;
        [JsonPropertyName("output_contract")] public string OutputContract { get; init; } = string.Empty;
        [JsonPropertyName("snapshot_name")] public string SnapshotName { get; init; } = string.Empty;
    }
}
