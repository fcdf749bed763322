/*
 * Keeps verified encrypted model packages as snapshot zips under a root directory, and records in
 * a JSON state file which snapshot is active, previous and last known good. Activation copies a
 * staged zip under a temporary name, verifies it and lets the caller unlock and probe it. It then
 * moves the zip to a name derived from the package and rewrites the state. Rollback switches to
 * the previous or last known good snapshot after the same probe. Every state read goes through
 * ReadState, which checks the stored snapshot names, and state is rewritten by writing a sibling
 * file and moving it over the old one.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BrineVel.Auth;

public sealed class EncryptedModelActivationStore {
    private const string StateFileName = "activation-state.json";
    private readonly string _root;
    private readonly string _snapshots;

    public EncryptedModelActivationStore(string root) {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Resolving the root to a full path once gives CleanupIncompleteTransactions an absolute
        // directory to compare its prefixes against.
        _root = Path.GetFullPath(root);
        _snapshots = Path.Combine(_root, "snapshots");
    }

    public EncryptedActivationSnapshot ReadState() {
        string path = Path.Combine(_root, StateFileName);
        if (!File.Exists(path)) {
            // A missing state file means nothing has been activated yet, so all names are null and
            // UpdatedAt is DateTimeOffset.MinValue.
            return new EncryptedActivationSnapshot(null, null, null, DateTimeOffset.MinValue);
        }
        try {
            ActivationState state = JsonSerializer.Deserialize<ActivationState>(File.ReadAllBytes(path), StrictJson.SerializerOptions)
                ?? throw new InvalidDataException("密文模型激活状态为空。");
            // Stored names are later combined with the snapshots directory, so each non-null name
            // is checked before any caller uses it.
            SafeSnapshotName(state.Active);
            SafeSnapshotName(state.Previous);
            SafeSnapshotName(state.LastKnownGood);
            return new EncryptedActivationSnapshot(state.Active, state.Previous, state.LastKnownGood, state.UpdatedAt);
        }
        catch (JsonException exception) {
            // Malformed JSON is rewrapped, so callers see InvalidDataException for both an empty
            // and a corrupt state file.
            throw new InvalidDataException("密文模型激活状态损坏。", exception);
        }
    }

    public async Task<VerifiedEncryptedPackage> ActivateAsync(
        string stagingPackageZip,
        EncryptedModelPackageVerifier verifier,
        Func<VerifiedEncryptedPackage, CancellationToken, Task> unlockAndProbe,
        CancellationToken cancellationToken = default
    ) {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(unlockAndProbe);
        // The source is verified in place first, so an invalid package fails before any directory
        // or temporary file is created; the result is discarded because the copy is verified
        // again.
        _ = verifier.VerifyZip(stagingPackageZip);

        Directory.CreateDirectory(_snapshots);
        // Staging files left by an interrupted earlier activation are deleted before a new one
        // starts.
        CleanupIncompleteTransactions();
        string tempName = $".staging-{Guid.NewGuid():N}.zip";
        string temp = Path.Combine(_snapshots, tempName);
        try {
            CopyRegularFile(stagingPackageZip, temp);
            // The copy, not the staging file, is verified and probed, so what gets moved into
            // snapshots is exactly what passed.
            VerifiedEncryptedPackage candidate = verifier.VerifyZip(temp);
            await unlockAndProbe(candidate, cancellationToken).ConfigureAwait(false);
            // A cancellation seen after a successful probe still aborts before the state changes,
            // and the catch block removes the temporary copy.
            cancellationToken.ThrowIfCancellationRequested();
            // For example, package id "my model" with a manifest hash starting "0123456789abcdef"
            // gives "my-model-0123456789abcdef.zip".
            string final = SnapshotNameFor(candidate);
            string finalPath = Path.Combine(_snapshots, final);
            // An existing snapshot with the same name is kept and the fresh copy dropped, so
            // re-activating the same package leaves the snapshots directory unchanged.
            if (File.Exists(finalPath)) {
                File.Delete(temp);
            }
            else {
                File.Move(temp, finalPath);
            }
            EncryptedActivationSnapshot prior = ReadState();
            // The old active becomes previous (re-activating the same package keeps the earlier
            // previous), and last known good falls back to the old active only when none was
            // recorded.
            SaveState(new ActivationState(final, prior.Active == final ? prior.Previous : prior.Active, prior.LastKnownGood ?? prior.Active, DateTimeOffset.UtcNow));
            // Verifying again at the final path makes the returned package point into snapshots
            // rather than at the deleted temporary name.
            return verifier.VerifyZip(finalPath);
        }
        catch {
            // Only the temporary copy is removed on failure; a snapshot already moved to its final
            // name stays where it is.
            if (File.Exists(temp)) {
                File.Delete(temp);
            }
            throw;
        }
    }

    public async Task<VerifiedEncryptedPackage> RollbackAsync(
        EncryptedModelPackageVerifier verifier,
        Func<VerifiedEncryptedPackage, CancellationToken, Task> unlockAndProbe,
        CancellationToken cancellationToken = default
    ) {
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(unlockAndProbe);
        EncryptedActivationSnapshot current = ReadState();
        // Previous is preferred, and last known good is used only when no previous snapshot is
        // recorded.
        string target = current.Previous ?? current.LastKnownGood
            ?? throw new InvalidOperationException("没有可回滚的密文模型快照。");
        VerifiedEncryptedPackage package = verifier.VerifyZip(Path.Combine(_snapshots, target));
        await unlockAndProbe(package, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot being left becomes previous, so a second rollback switches back to it; last
        // known good is set to the target only when none was recorded.
        SaveState(new ActivationState(target, current.Active, current.LastKnownGood ?? target, DateTimeOffset.UtcNow));
        return package;
    }

    public VerifiedEncryptedPackage? ResolveActive(EncryptedModelPackageVerifier verifier) {
        EncryptedActivationSnapshot state = ReadState();
        // Verification failures propagate here, unlike in ResolveMatching, which skips them.
        return state.Active == null
            ? null
            : verifier.VerifyZip(Path.Combine(_snapshots, state.Active));
    }

    public VerifiedEncryptedPackage? ResolveLastKnownGood(EncryptedModelPackageVerifier verifier) {
        EncryptedActivationSnapshot state = ReadState();
        return state.LastKnownGood == null
            ? null
            : verifier.VerifyZip(Path.Combine(_snapshots, state.LastKnownGood));
    }

    public VerifiedEncryptedPackage? ResolveMatching(
        ModelPackageDescriptor descriptor,
        EncryptedModelPackageVerifier verifier
    ) {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(verifier);
        EncryptedActivationSnapshot state = ReadState();
        // Candidates are tried in the order active, last known good, previous, with nulls and
        // duplicate names removed so each snapshot is verified once.
        string[] candidates = new[] {
            state.Active,
            state.LastKnownGood,
            state.Previous
        }
        .Where(static item => item != null)
        .Cast<string>()
        .Distinct(StringComparer.Ordinal)
        .ToArray();

        foreach (string candidate in candidates) {
            try {
                VerifiedEncryptedPackage package = verifier.VerifyZip(Path.Combine(_snapshots, candidate));
                if (Matches(package, descriptor)) {
                    return package;
                }
            }
            catch (Exception exception) when (
                exception is CryptographicException
                or IOException
                or InvalidDataException
            ) {
                continue;
            }
        }
        return null;
    }

    public void MarkActiveAsLastKnownGood() {
        EncryptedActivationSnapshot state = ReadState();
        // Marking requires an active snapshot; previous is carried over unchanged.
        if (state.Active == null) {
            throw new InvalidOperationException("当前没有已激活的密文模型。");
        }
        SaveState(new ActivationState(
            state.Active,
            state.Previous,
            state.Active,
            DateTimeOffset.UtcNow));
    }

    public void CleanupIncompleteTransactions() {
        if (!Directory.Exists(_snapshots)) {
            return;
        }
        // Only top-level files matching the staging pattern are removed, and finished snapshots
        // never match it.
        foreach (string file in Directory.EnumerateFiles(_snapshots, ".staging-*.zip", SearchOption.TopDirectoryOnly)) {
            string full = Path.GetFullPath(file);
            // The trailing separator keeps a sibling directory such as "snapshots2" from passing
            // the prefix test; the comparison ignores case.
            if (!full.StartsWith(_snapshots.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("密文模型事务文件越界。");
            }
            File.Delete(full);
        }
    }

    private static void CopyRegularFile(string source, string destination) {
        string full = Path.GetFullPath(source);
        // Missing files and reparse points such as symbolic links are refused, and overwrite false
        // makes the copy fail if the destination already exists.
        if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) {
            throw new InvalidDataException("激活存储拒绝不存在的文件或重解析点。");
        }
        File.Copy(full, destination, overwrite: false);
    }

    private static string SnapshotNameFor(VerifiedEncryptedPackage package) {
        // Any character other than a letter, digit, '-', '.' or '_' becomes '-', so the id cannot
        // add separators to the file name.
        string safeId = new(package.Manifest.PackageId.Select(
            c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray());
        return safeId + "-" + package.ManifestSha256[..16] + ".zip";
    }

    internal static bool Matches(
        VerifiedEncryptedPackage package,
        ModelPackageDescriptor descriptor
    ) {
        FileInfo info = new(package.PackagePath);
        // The file must still exist with the descriptor's size; hashes are compared ignoring case
        // and manifest fields ordinally.
        return info.Exists
            && info.Length == descriptor.SizeBytes
            && string.Equals(package.PackageSha256, descriptor.Sha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(package.Manifest.PackageId, descriptor.PackageId, StringComparison.Ordinal)
            && string.Equals(package.Manifest.PackageVersion, descriptor.PackageVersion, StringComparison.Ordinal)
            && string.Equals(package.Manifest.ModelVersion, descriptor.ModelVersion, StringComparison.Ordinal)
            && string.Equals(
                package.Manifest.Compatibility.MinimumClientVersion,
                descriptor.MinimumClientVersion,
                StringComparison.Ordinal)
            && package.ArtifactIds.OrderBy(
                static item => item,
                StringComparer.Ordinal).SequenceEqual(
                    descriptor.ArtifactIds.OrderBy(
                        static item => item,
                        StringComparer.Ordinal),
                    StringComparer.Ordinal);
    }

    private void SaveState(ActivationState state) {
        Directory.CreateDirectory(_root);
        string path = Path.Combine(_root, StateFileName);
        // Writing the ".new" file and then moving it over the state file means readers find either
        // the old content or the new, whole; a leftover ".new" is overwritten on the next save.
        string temp = path + ".new";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(state, StrictJson.SerializerOptions));
        File.Move(temp, path, overwrite: true);
    }

    private static void SafeSnapshotName(string? value) {
        if (value is null) {
            return;
        }
        // A name is rejected if it is blank, contains either slash, or does not end in ".zip" with
        // exactly that case.
        if (string.IsNullOrWhiteSpace(value)
            || value.Contains('/')
            || value.Contains('\\')
            || !value.EndsWith(".zip", StringComparison.Ordinal)
            || value is "." or "..") {
            throw new InvalidDataException("密文模型快照名称无效。");
        }
    }

    /// <summary>
    /// The JSON keys are fixed by the attributes, for example "last_known_good", whatever the C#
    /// property names are.
    /// </summary>
    private sealed record ActivationState(
        [property: JsonPropertyName("active")] string? Active,
        [property: JsonPropertyName("previous")] string? Previous,
        [property: JsonPropertyName("last_known_good")] string? LastKnownGood,
        [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);
}
