/*
 * Pins a verified model package into a state directory as content-addressed snapshots and records
 * the active one in a JSON pointer file. The approval manifest is copied to
 * approvals/<sha256>.json, and the package is copied to packages/<payload manifest sha256>. The
 * pointer is then replaced by writing a temporary file and moving it over the old one. Activate
 * and LoadActive both take the in-process gate first and then a cross-process lock file, and both
 * recheck that the directory chain has no reparse points. Activate loads, copies, reloads, probes,
 * rechecks and marks read-only before the pointer write commits; on failure it deletes only the
 * snapshots it created that the pointer does not reference. LoadActive reverses this by checking
 * the schema, the trust anchor, path containment and the approval hash, then confirming that the
 * reloaded package matches the recorded id and payload hash.
 */
namespace BrineVel.Inference.ModelPackages;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using BrineVel.Inference.Runtime;

/// <summary>
/// 管理已验证模型包在 Windows 本地的不可变校验快照和活动指针。
/// </summary>
/// <remarks>只能在生产模型验证和优化管线批准签名交接完成后调用；内部信任锚仅用于可替换测试。</remarks>
public sealed class ModelPackageActivationStore
{
    /// <summary>为仓库内生产交接批准清单提供专用信任锚。</summary>
    private static readonly HashSet<string> ProductionTrustedApprovalManifestSha256 = new(StringComparer.OrdinalIgnoreCase)
    {
        "37a83eb82b62b38e19e846252124c785dc89ed0fc32c5fa19dc6fb46ca46618c",
    };

    /// <summary>活动状态文件名。</summary>
    private const string ActiveStateFileName = "active-model-package.json";

    /// <summary>受控状态根目录。</summary>
    private readonly string stateDirectory;

    /// <summary>要校验的交接批准清单。</summary>
    private readonly string approvalManifestPath;

    /// <summary>进行硬件兼容性诊断。</summary>
    private readonly Action<VerifiedModelPackage> compatibilityProbe;

    /// <summary>启动或激活时允许的批准清单信任锚。</summary>
    private readonly HashSet<string> trustedApprovalSha256;

    /// <summary>当前进程内互斥器。</summary>
    private readonly object gate = new();

    /// <summary>
    /// 初始化激活存储。
    /// </summary>
    /// <param name="stateDirectory">受控状态目录。</param>
    /// <param name="approvalManifestPath">签名交接批准清单路径。</param>
    public ModelPackageActivationStore(string stateDirectory, string approvalManifestPath)
        : this(
            stateDirectory,
            approvalManifestPath,
            WindowsModelPackageCompatibilityProbe.VerifyCpu,
            ProductionTrustedApprovalManifestSha256)
        {
        }

    /// <summary>
    /// 初始化可替换硬件探针的激活存储，供测试使用。
    /// </summary>
    /// <param name="stateDirectory">受控状态目录。</param>
    /// <param name="approvalManifestPath">交接批准清单路径。</param>
    /// <param name="compatibilityProbe">兼容性探针；拒绝时不得记录有效执行提供程序。</param>
    internal ModelPackageActivationStore(
        string stateDirectory,
        string approvalManifestPath,
        Action<VerifiedModelPackage> compatibilityProbe)
        : this(
            stateDirectory,
            approvalManifestPath,
            compatibilityProbe,
            [ComputeSha256(approvalManifestPath)])
        {
        }

    /// <summary>
    /// 初始化带可替换硬件探针和批准清单信任锚的状态存储。
    /// </summary>
    /// <param name="stateDirectory">受控状态目录。</param>
    /// <param name="approvalManifestPath">交接批准清单路径。</param>
    /// <param name="compatibilityProbe">兼容性探针。</param>
    /// <param name="trustedApprovalSha256">当前客户端嵌入的批准清单 SHA-256。</param>
    internal ModelPackageActivationStore(
        string stateDirectory,
        string approvalManifestPath,
        Action<VerifiedModelPackage> compatibilityProbe,
        IEnumerable<string> trustedApprovalSha256)
    {
        // Both paths must be non-blank; null, empty or whitespace throws before anything touches
        // the file system.
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(approvalManifestPath);

        // The state directory is stored as a full path with no trailing separator, because
        // ResolveControlledPath appends exactly one separator and GetRelativePath is computed from
        // it; for example "C:\state\" is stored as "C:\state".
        this.stateDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stateDirectory));
        this.approvalManifestPath = Path.GetFullPath(approvalManifestPath);
        // A null probe is rejected here, so Activate can call the probe without a null check.
        this.compatibilityProbe = compatibilityProbe
            ?? throw new ArgumentNullException(nameof(compatibilityProbe));
        // The anchor set compares ignoring case, so an uppercase anchor still matches the
        // lowercase hex produced by CreateApprovalSnapshot and ComputeSha256.
        this.trustedApprovalSha256 = new HashSet<string>(
            trustedApprovalSha256,
            StringComparer.OrdinalIgnoreCase);

        // An empty anchor set would make every ValidateApprovalManifestTrust call throw, so it is
        // refused when the store is built.
        if (this.trustedApprovalSha256.Count == 0)
        {
            throw new ArgumentException("批准清单信任锚不能为空。", nameof(trustedApprovalSha256));
        }
    }

    /// <summary>
    /// 校验候选包、创建批准清单快照和包快照，并原子替换活动指针；任一步失败时恢复先前状态。
    /// </summary>
    /// <param name="candidatePackageRoot">候选模型包根目录。</param>
    /// <returns>已经被固定的活动模型包。</returns>
    public VerifiedModelPackage Activate(string candidatePackageRoot)
    {
        // The monitor serializes threads in this process; the lock file acquired next serializes
        // other processes sharing the same state directory.
        lock (this.gate)
        {
            // The directory must exist before Acquire, because the lock file lives inside it.
            this.EnsureStateDirectory();

            // 状态目录锁提供进程级互斥；原子指针文件仍保留崩溃恢复边界。
            using var directoryLock = StateDirectoryLock.Acquire(this.stateDirectory);
            // This is checked again after the lock is held, because the directory chain could
            // change while Acquire was waiting.
            this.EnsureStateDirectory();

            // The approval snapshot comes first, so every later load is bound to the copied
            // manifest rather than the source file. It also throws when the manifest hash is not
            // an anchor, before any package work begins.
            var approval = this.CreateApprovalSnapshot();
            // This stays null until CreatePackageSnapshot returns, so if that call throws, the
            // finally block skips package cleanup; CreatePackageSnapshot removes its own temporary
            // and published directories.
            SnapshotReference? packageSnapshot = null;
            var succeeded = false;

            try
            {
                // The candidate is validated in its source directory before any bytes are copied.
                var candidate = ModelPackageLoader.Load(candidatePackageRoot, approval.Path);
                var createdPackage = this.CreatePackageSnapshot(candidate, approval.Path);
                packageSnapshot = createdPackage;

                // Reloading from the snapshot validates the copied bytes rather than the source
                // files.
                var stagedPackage = ModelPackageLoader.Load(createdPackage.Path, approval.Path);

                // The probe rejects a package by throwing; any exception unwinds through the
                // finally block, and the pointer is left untouched.
                this.compatibilityProbe(stagedPackage);

                // 探针可能复验交接清单；用创建时的 SHA-256 再次固定信任链。
                VerifyFileSha256(approval.Path, approval.Sha256, "批准清单快照");
                // The package is loaded again after the probe, so the returned object and the
                // recorded ids reflect the files as they are once the probe has run.
                stagedPackage = ModelPackageLoader.Load(createdPackage.Path, approval.Path);

                // The manifest and payload files are made read-only before the pointer names them,
                // and the approval snapshot file is made read-only on the next line.
                MarkPackageReadOnly(stagedPackage);
                File.SetAttributes(approval.Path, File.GetAttributes(approval.Path) | FileAttributes.ReadOnly);

                // 指针写入是提交点；此时快照已完整验证并设为只读。
                this.WriteActiveState(new ActivationState
                {
                    SchemaVersion = 2,
                    PackageId = stagedPackage.PackageId,
                    PayloadManifestSha256 = stagedPackage.PayloadManifestSha256,
                    PackageSnapshot = Path.GetRelativePath(this.stateDirectory, stagedPackage.RootPath),
                    ApprovalSnapshot = Path.GetRelativePath(this.stateDirectory, approval.Path),
                    ApprovalManifestSha256 = approval.Sha256,
                });
                // This flag is set only after WriteActiveState returns; if the pointer move
                // throws, both snapshots go through cleanup.
                succeeded = true;
                return stagedPackage;
            }
            finally
            {
                // Cleanup deletes a snapshot only when this call created it and the current
                // pointer does not name it. A snapshot that already existed (Created false) is
                // kept even when activation fails.
                if (!succeeded)
                {
                    // The pointer check means that if the pointer was already committed to this
                    // snapshot, or cannot be read, the directory survives.
                    if (packageSnapshot?.Created == true
                        && !this.ActiveStateReferences(packageSnapshot.Value.Path, package: true))
                    {
                        DeletePackageSnapshot(packageSnapshot.Value.Path);
                    }

                    // The approval snapshot follows the same rule, checked against the pointer's
                    // approval_snapshot field.
                    if (approval.Created && !this.ActiveStateReferences(approval.Path, package: false))
                    {
                        DeleteApprovalFile(approval.Path);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 加载最后一次已验证活动包；不回退到正在交换的候选目录。
    /// </summary>
    /// <returns>当前活动包。</returns>
    public VerifiedModelPackage LoadActive()
    {
        // LoadActive takes the same two locks in the same order as Activate, so it never reads a
        // pointer while another writer is in the middle of replacing it.
        lock (this.gate)
        {
            this.EnsureStateDirectory();

            // 启动恢复与激活共用同一锁，避免读到未发布的状态。
            using var directoryLock = StateDirectoryLock.Acquire(this.stateDirectory);
            this.EnsureStateDirectory();

            var statePath = Path.Combine(this.stateDirectory, ActiveStateFileName);
            // A missing pointer file is reported as an error; LoadActive never falls back to a
            // candidate directory.
            if (!File.Exists(statePath))
            {
                throw new ModelPackageException("尚未激活任何模型包。");
            }

            ActivationState state;
            // A ModelPackageException, including the null-document case, is rethrown unchanged.
            // IO, access and JSON errors are wrapped, and any other exception propagates as is.
            try
            {
                using var stateStream = File.OpenRead(statePath);
                state = JsonSerializer.Deserialize<ActivationState>(stateStream)
                    ?? throw new ModelPackageException("活动模型包状态为空。");
            }
            catch (ModelPackageException)
            {
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                throw new ModelPackageException("无法读取活动模型包状态。", exception);
            }

            // Only schema 2 is accepted and the path and hash fields must be non-blank; PackageId
            // and PayloadManifestSha256 are checked later by comparing them with the loaded
            // package.
            if (state.SchemaVersion != 2
                || string.IsNullOrWhiteSpace(state.PackageSnapshot)
                || string.IsNullOrWhiteSpace(state.ApprovalSnapshot)
                || string.IsNullOrWhiteSpace(state.ApprovalManifestSha256))
            {
                throw new ModelPackageException("活动模型包状态格式无效。");
            }

            // The trust check runs before any path is resolved, so a pointer whose approval hash
            // is not an anchor fails even if its snapshot file matches that hash.
            this.ValidateApprovalManifestTrust(state.ApprovalManifestSha256);

            // Both relative paths must resolve inside the state directory and must not pass
            // through a reparse point.
            var packageRoot = this.ResolveControlledPath(state.PackageSnapshot, "模型包快照");
            var approvalPath = this.ResolveControlledPath(state.ApprovalSnapshot, "批准清单快照");
            // The snapshot bytes must hash to the recorded value, which has just been shown to be
            // an anchor, so replacing the snapshot's content fails here.
            VerifyFileSha256(approvalPath, state.ApprovalManifestSha256, "活动批准清单快照");

            var package = ModelPackageLoader.Load(packageRoot, approvalPath);
            // The package id is compared case-sensitively, while the payload hash is hex and
            // compared ignoring case.
            if (!string.Equals(package.PackageId, state.PackageId, StringComparison.Ordinal)
                || !string.Equals(package.PayloadManifestSha256, state.PayloadManifestSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new ModelPackageException("活动模型包与最后一次已验证状态不一致。");
            }

            return package;
        }
    }

    /// <summary>
    /// 确保受控状态目录存在，且其路径链中不含 reparse point。
    /// </summary>
    private void EnsureStateDirectory()
    {
        // The chain is checked before creation so a linked ancestor is never followed, and checked
        // again afterwards in case the path changed in between.
        ValidateNoReparsePointAncestors(this.stateDirectory, "模型状态目录");
        Directory.CreateDirectory(this.stateDirectory);

        // 创建后重新检查，防止目录在 exists/create 之间被替换为链接。
        ValidateNoReparsePointAncestors(this.stateDirectory, "模型状态目录");
    }

    /// <summary>
    /// 校验交接批准清单属于内置信任锚后，将其复制为以 SHA-256 命名的快照。
    /// </summary>
    /// <returns>不可变批准清单快照引用；<see cref="SnapshotReference.Created" /> 表示本次调用创建了文件。</returns>
    private SnapshotReference CreateApprovalSnapshot()
    {
        // The manifest is read once into memory, and that same buffer is both hashed and written,
        // so the snapshot content is exactly what was hashed.
        ValidateNoReparsePointAncestors(this.approvalManifestPath, "交接批准清单");
        var sourceBytes = File.ReadAllBytes(this.approvalManifestPath);
        // The hash is lowercase hex of 64 characters, and it becomes the snapshot's file name.
        var sha256 = Convert.ToHexString(SHA256.HashData(sourceBytes)).ToLowerInvariant();
        this.ValidateApprovalManifestTrust(sha256);

        var approvalDirectory = Path.Combine(this.stateDirectory, "approvals");
        ValidateNoReparsePointAncestors(approvalDirectory, "批准清单快照目录");
        Directory.CreateDirectory(approvalDirectory);
        ValidateNoReparsePointAncestors(approvalDirectory, "批准清单快照目录");

        // The same manifest content always maps to the same file, so repeated activations reuse
        // one snapshot.
        var snapshotPath = Path.Combine(approvalDirectory, $"{sha256}.json");

        // 文件名绑定完整 SHA-256；已存在快照必须逐字节再校验，不能仅按文件名信任。
        if (File.Exists(snapshotPath))
        {
            // An existing snapshot whose bytes do not match its name throws here and is not
            // overwritten.
            VerifyFileSha256(snapshotPath, sha256, "既有批准清单快照");
            return new SnapshotReference(snapshotPath, sha256, Created: false);
        }

        // The temporary name starts with a dot and includes a GUID, so concurrent or leftover
        // temporaries cannot collide; CreateNew fails rather than truncating an existing file.
        var temporaryPath = Path.Combine(
            approvalDirectory,
            $".{sha256}.{Guid.NewGuid():N}.tmp");

        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(sourceBytes);
                // Data is flushed to disk before the rename, so the published name is not left
                // pointing at unwritten content.
                output.Flush(flushToDisk: true);
            }

            // Move 是同卷原子快照发布。
            File.Move(temporaryPath, snapshotPath);

            // Created true allows Activate's cleanup to delete this file. File.Move without
            // overwrite throws if the name appeared in the meantime, and the temporary is then
            // removed in the finally block.
            return new SnapshotReference(snapshotPath, sha256, Created: true);
        }
        finally
        {
            // After a successful move the temporary no longer exists, so this delete only runs on
            // the failure path.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// 将已验证模型包完整复制到内容寻址状态目录，并按复制后的内容执行相同校验。
    /// </summary>
    /// <param name="sourcePackage">已验证的候选模型包。</param>
    /// <param name="approvalSnapshotPath">该包必须绑定的批准清单快照。</param>
    /// <returns>不可变包快照引用；<see cref="SnapshotReference.Path" /> 和 <see cref="SnapshotReference.Sha256" /> 对应载荷清单 SHA-256。</returns>
    private SnapshotReference CreatePackageSnapshot(
        VerifiedModelPackage sourcePackage,
        string approvalSnapshotPath)
    {
        var packagesDirectory = Path.Combine(this.stateDirectory, "packages");
        ValidateNoReparsePointAncestors(packagesDirectory, "模型包快照目录");
        Directory.CreateDirectory(packagesDirectory);

        // 创建后再次校验路径链，防止容器被替换为链接。
        ValidateNoReparsePointAncestors(packagesDirectory, "模型包快照目录");

        // The directory is named by the payload manifest hash, so packages with identical payload
        // manifests share one snapshot.
        var snapshotDirectory = Path.Combine(packagesDirectory, sourcePackage.PayloadManifestSha256);
        if (Directory.Exists(snapshotDirectory))
        {
            // An existing directory is reused only if it loads against the current approval
            // snapshot. A ModelPackageException causes it to be deleted and rebuilt, while any
            // other exception propagates.
            ValidateNoReparsePointAncestors(snapshotDirectory, "模型包快照");
            try
            {
                _ = ModelPackageLoader.Load(snapshotDirectory, approvalSnapshotPath);
                return new SnapshotReference(snapshotDirectory, sourcePackage.PayloadManifestSha256, Created: false);
            }
            catch (ModelPackageException)
            {
                // 既有快照校验失败时删除，下文按新快照重建。
                DeletePackageSnapshot(snapshotDirectory);
            }
        }

        var temporaryDirectory = Path.Combine(
            packagesDirectory,
            $".{sourcePackage.PayloadManifestSha256}.{Guid.NewGuid():N}.tmp");
        // This flag separates failures before the rename, where only the temporary exists, from
        // failures after it, where the published directory must also be removed.
        var moved = false;

        try
        {
            Directory.CreateDirectory(temporaryDirectory);
            // The manifest is copied first, then each file listed in Files in ordinal order; files
            // present in the source but not listed are not copied.
            CopyRelative(sourcePackage.RootPath, temporaryDirectory, "package-manifest.json");

            foreach (var file in sourcePackage.Files.Values
                .OrderBy(file => file.RelativePath, StringComparer.Ordinal))
            {
                CopyRelative(sourcePackage.RootPath, temporaryDirectory, file.RelativePath);
            }

            // The copy is validated while it is still under its temporary name, so an invalid copy
            // is never published.
            _ = ModelPackageLoader.Load(temporaryDirectory, approvalSnapshotPath);

            // Directory.Move throws if the destination already exists; in that case moved stays
            // false, so only the temporary is deleted.
            Directory.Move(temporaryDirectory, snapshotDirectory);
            moved = true;

            // 发布后重新校验最终快照的路径链。
            ValidateNoReparsePointAncestors(snapshotDirectory, "模型包快照");
            return new SnapshotReference(snapshotDirectory, sourcePackage.PayloadManifestSha256, Created: true);
        }
        catch
        {
            // A failure after the rename, for example a reparse point found by the check that
            // follows, removes the published directory so later activations do not reuse it.
            if (moved && Directory.Exists(snapshotDirectory))
            {
                // 发布后的任一失败都清理最终快照，避免下一次进程将失败目标误认为可信。
                DeletePackageSnapshot(snapshotDirectory);
            }

            throw;
        }
        finally
        {
            // After a successful rename the temporary path no longer exists; this only removes
            // leftovers from failed attempts.
            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(temporaryDirectory, recursive: true);
            }
        }
    }

    /// <summary>
    /// 用临时文件、写入刷新和原子替换发布活动状态。
    /// </summary>
    /// <param name="state">待发布的活动状态；两个快照路径均应已创建完成。</param>
    private void WriteActiveState(ActivationState state)
    {
        var statePath = Path.Combine(this.stateDirectory, ActiveStateFileName);
        // The temporary file sits next to the pointer in the same directory, so the overwrite move
        // stays on one volume.
        var temporaryPath = Path.Combine(this.stateDirectory, $".{ActiveStateFileName}.{Guid.NewGuid():N}.tmp");

        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(
                    output,
                    state,
                    new JsonSerializerOptions { WriteIndented = true });
                // The new state is flushed to disk before the move replaces the old pointer.
                output.Flush(flushToDisk: true);
            }

            // 提交点在替换；失败保留旧活动快照关系，不标记活动包。
            File.Move(temporaryPath, statePath, overwrite: true);
        }
        finally
        {
            // This cleanup runs only when serialization or the move failed; the previous pointer
            // file is left as it was.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// 判断旧活动状态是否仍引用指定快照，供失败补偿避免删除最后一次可运行资产。
    /// </summary>
    /// <param name="snapshotPath">包目录或批准清单文件的绝对路径。</param>
    /// <param name="package"><c>true</c> 检查包目录引用，反之检查批准清单引用。</param>
    /// <returns>快照仍被当前活动状态引用时为 <c>true</c>。</returns>
    private bool ActiveStateReferences(string snapshotPath, bool package)
    {
        // With no pointer file, nothing can reference the snapshot, so Activate is allowed to
        // delete what it created.
        var statePath = Path.Combine(this.stateDirectory, ActiveStateFileName);
        if (!File.Exists(statePath))
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(statePath);
            var state = JsonSerializer.Deserialize<ActivationState>(stream);
            var reference = package ? state?.PackageSnapshot : state?.ApprovalSnapshot;
            // A null state or a blank field counts as a reference, so cleanup keeps the snapshot
            // when the pointer's contents are unclear.
            if (string.IsNullOrWhiteSpace(reference))
            {
                return true;
            }

            // Both sides are resolved to full paths and compared ignoring case; for example a
            // stored "packages\<hash>" matches the absolute path of the same snapshot directory.
            return string.Equals(
                Path.GetFullPath(Path.Combine(this.stateDirectory, reference)),
                Path.GetFullPath(snapshotPath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return true; // 活动状态不可判定时保守保留快照，避免破坏最后一次可运行版本。
        }
    }

    /// <summary>
    /// 解析状态文件中的相对快照路径并确认仍在受控状态目录内。
    /// </summary>
    /// <param name="relativePath">相对于状态目录的快照路径。</param>
    /// <param name="displayName">写入异常消息的快照名称。</param>
    /// <returns>完整解析后的快照路径。</returns>
    private string ResolveControlledPath(string relativePath, string displayName)
    {
        // Any rooted value is rejected, including a drive-relative form such as "\x", not just
        // fully qualified paths.
        if (Path.IsPathRooted(relativePath))
        {
            throw new ModelPackageException($"{displayName}不能是绝对路径。");
        }

        // GetFullPath collapses ".." segments, so "..\other" resolves outside the root and fails
        // the prefix test. Appending the separator stops "C:\state2" from matching the root
        // "C:\state".
        var candidate = Path.GetFullPath(Path.Combine(this.stateDirectory, relativePath));
        var root = this.stateDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ModelPackageException($"{displayName}越出受控状态目录。");
        }

        // Containment alone does not stop a link inside the directory, so the resolved target's
        // chain is checked as well.
        ValidateNoReparsePointAncestors(candidate, displayName);
        return candidate;
    }

    /// <summary>
    /// 将包根目录内的目标文件和必要父目录复制到快照目录。
    /// </summary>
    /// <param name="packageRoot">已验证的源包根目录。</param>
    /// <param name="snapshotRoot">临时快照根目录。</param>
    /// <param name="relativePath">清单定义的以 / 分隔的相对路径。</param>
    private static void CopyRelative(string packageRoot, string snapshotRoot, string relativePath)
    {
        // Manifest paths use "/" and are converted to the platform separator before being
        // combined.
        var native = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var source = Path.Combine(packageRoot, native);
        var destination = Path.Combine(snapshotRoot, native);
        // Parent directories are created on demand, so nested payload paths copy into a fresh
        // temporary root.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // With overwrite false, a relative path that appears twice makes File.Copy throw instead
        // of silently replacing the first copy.
        File.Copy(source, destination, overwrite: false);
    }

    /// <summary>
    /// 将活动包的清单和载荷文件设为只读。
    /// </summary>
    /// <param name="package">待保护的已验证模型包。</param>
    private static void MarkPackageReadOnly(VerifiedModelPackage package)
    {
        // Only the manifest and the listed files become read-only; the directories themselves keep
        // their attributes.
        var manifestPath = Path.Combine(package.RootPath, "package-manifest.json");
        File.SetAttributes(manifestPath, File.GetAttributes(manifestPath) | FileAttributes.ReadOnly);
        foreach (var file in package.Files.Values)
        {
            File.SetAttributes(file.FullPath, File.GetAttributes(file.FullPath) | FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// 验证文件内容的 SHA-256 与预期值一致。
    /// </summary>
    /// <param name="path">待读取的受保护文件。</param>
    /// <param name="expectedSha256">预期的小写或大写 64 位十六进制 SHA-256。</param>
    /// <param name="displayName">错误消息中的对象名称。</param>
    private static void VerifyFileSha256(string path, string expectedSha256, string displayName)
    {
        // FileShare.Read lets other readers open the file while blocking writers during hashing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actual = SHA256.HashData(stream);
        // Convert.FromHexString throws FormatException on odd-length or non-hex input. A
        // well-formed value of the wrong length, such as 32 hex characters decoding to 16 bytes,
        // makes FixedTimeEquals return false and leads to the mismatch exception.
        var expected = Convert.FromHexString(expectedSha256);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new ModelPackageException($"{displayName} SHA-256 不匹配。");
        }
    }

    /// <summary>
    /// 要求批准清单 SHA-256 属于初始化时固定的内置信任锚，阻止仅替换磁盘快照即被接受。
    /// </summary>
    /// <param name="sha256">要比较的清单 SHA-256。</param>
    private void ValidateApprovalManifestTrust(string sha256)
    {
        // Membership uses the set's ignore-case comparer, so the hex case of the value is
        // irrelevant.
        if (!this.trustedApprovalSha256.Contains(sha256))
        {
            throw new ModelPackageException("批准清单 SHA-256 不在 Windows 客户端内置 allowlist：" + sha256);
        }
    }

    /// <summary>
    /// 用流式 SHA-256 计算批准清单的小写十六进制 SHA-256。
    /// </summary>
    /// <param name="path">清单路径。</param>
    /// <returns>用作当前状态存储信任锚的规范 SHA-256。</returns>
    private static string ComputeSha256(string path)
    {
        // The test constructor calls this while the store is being built, so the manifest must
        // already exist, and the anchor becomes whatever content it has at that moment.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// 拒绝对象或其已存在父目录中的符号链接、junction 和 mount point。
    /// </summary>
    /// <param name="path">待信任的文件、目录或不存在的结果路径。</param>
    /// <param name="displayName">消息中对象名称。</param>
    private static void ValidateNoReparsePointAncestors(string path, string displayName)
    {
        // A path that is not an existing file is treated as a directory, including paths that do
        // not exist yet.
        var candidates = File.Exists(path)
            ? new FileSystemInfo[] { new FileInfo(path) }
            : new FileSystemInfo[] { new DirectoryInfo(path) };

        // The walk goes from a file to its directory, then through each parent, and stops at null
        // above the root; entries that do not exist are skipped.
        for (FileSystemInfo? current = candidates[0]; current is not null; current = current switch
        {
            FileInfo file => file.Directory,
            DirectoryInfo directory => directory.Parent,
            _ => null,
        })
        {
            // 只有已存在对象具有最终平台事实；待创建路径由下一次存在性检查继续验证。
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ModelPackageException($"{displayName}不允许位于 reparse point：{current.FullName}");
            }
        }
    }

    /// <summary>
    /// 恢复可能被刚创建的快照设置的只读属性后删除该快照目录。
    /// </summary>
    /// <param name="path">受控包快照目录。</param>
    private static void DeletePackageSnapshot(string path)
    {
        // A missing directory is a no-op, so cleanup can run after a partial or repeated failure.
        if (!Directory.Exists(path))
        {
            return;
        }

        // Every file's attributes are reset to Normal, clearing the ReadOnly flag set by
        // MarkPackageReadOnly, before the recursive delete.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// 恢复可能被刚创建的快照设置的只读属性后删除该快照文件。
    /// </summary>
    /// <param name="path">受控批准快照文件。</param>
    private static void DeleteApprovalFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // The ReadOnly flag that Activate sets on the approval snapshot is cleared before deleting
        // the file.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    /// <summary>
    /// 在同进程和同机器上串行化指针替换以及已发布快照修改/清理。
    /// </summary>
    private sealed class StateDirectoryLock : IDisposable
    {
        /// <summary>独占打开的状态锁文件句柄。</summary>
        private readonly FileStream stream;

        /// <summary>
        /// 保存已经获取的状态锁句柄。
        /// </summary>
        /// <param name="stream">独占句柄；释放后操作系统允许其他激活者读取状态。</param>
        private StateDirectoryLock(FileStream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// 有限等待独占状态锁，防止异常占用的进程无限阻塞模型管理操作。
        /// </summary>
        /// <param name="stateDirectory">受控状态目录。</param>
        /// <returns>仍必须释放的独占锁。</returns>
        public static StateDirectoryLock Acquire(string stateDirectory)
        {
            // The lock file lives inside the state directory and is never deleted; the first
            // caller creates it.
            var path = Path.Combine(stateDirectory, ".model-activation.lock");

            // 打开前重新证明路径链；打开后仍必须处理进程间竞态。
            ValidateNoReparsePointAncestors(path, "状态锁文件");
            // Each IOException before the deadline causes a 25 ms wait and another try, for
            // roughly 1,200 attempts in 30 seconds. After the deadline the filter no longer
            // matches and the IOException propagates.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    // FileShare.None is the lock itself: while this handle is open, any other
                    // attempt to open the same file fails with IOException.
                    var stream = new FileStream(
                        path,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None,
                        bufferSize: 1,
                        FileOptions.WriteThrough);
                    return new StateDirectoryLock(stream);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(25);
                }
            }
        }

        /// <summary>
        /// 释放此调用获取的全局锁句柄。
        /// </summary>
        public void Dispose()
        {
            // Disposing the handle releases the lock; the using declarations in Activate and
            // LoadActive tie it to the method's scope.
            this.stream.Dispose();
        }
    }

    /// <summary>
    /// 记录原子发布前已创建的文件或目录；兼作失败补偿所需的最小事实。
    /// </summary>
    private readonly record struct SnapshotReference(string Path, string Sha256, bool Created);

    /// <summary>
    /// 当前已验证活动模型包的持久记录。
    /// </summary>
    private sealed class ActivationState
    {
        /// <summary>
        /// Activate always writes 2, and LoadActive rejects every other value.
        /// </summary>
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; }

        /// <summary>
        /// LoadActive compares this with the loaded package's id using ordinal, case-sensitive
        /// equality.
        /// </summary>
        [JsonPropertyName("package_id")]
        public string PackageId { get; init; } = string.Empty;

        [JsonPropertyName("payload_manifest_sha256")]
        public string PayloadManifestSha256 { get; init; } = string.Empty;

        /// <summary>
        /// This path is stored relative to the state directory and resolved through
        /// ResolveControlledPath when read.
        /// </summary>
        [JsonPropertyName("package_snapshot")]
        public string PackageSnapshot { get; init; } = string.Empty;

        [JsonPropertyName("approval_snapshot")]
        public string ApprovalSnapshot { get; init; } = string.Empty;

        /// <summary>
        /// This must be one of the configured anchors, and it is also the hash that the approval
        /// snapshot's bytes must match.
        /// </summary>
        [JsonPropertyName("approval_manifest_sha256")]
        public string ApprovalManifestSha256 { get; init; } = string.Empty;
    }
}
