/*
 * Decides and reports which general classifier version is active. Each public method first
 * activates the base package through ModelPackageActivationStore under the model-state directory.
 * It turns that base package into a last-known-good version, then works with
 * GeneralClassifierActivationStore under a separate general-classifier-state directory. Candidate
 * packages are checked against the candidate approval path. In LoadOrActivateBundled and
 * ResolveForRecognition, whether active-general-classifier.json exists decides between activating
 * the bundled candidate and loading or rolling back the stored state.
 */
using System;
using System.IO;

namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// Flat result built by ToInfo from a VerifiedGeneralClassifierVersion: ArtifactId, ClassCount,
/// size and model hash come from its Model, while RootPath is the version's PackageRoot.
/// </summary>
public sealed record GeneralClassifierModelInfo(
    string PackageId,
    string ArtifactId,
    int ClassCount,
    long ModelSizeBytes,
    string ModelSha256,
    string LabelMapSha256,
    string RootPath);

public sealed class GeneralClassifierPackageManager
{
    /// <summary>
    /// Activation state for the base package, passed to every ModelPackageActivationStore created
    /// here.
    /// </summary>
    private readonly string _stateRoot;
    /// <summary>
    /// State for the general classifier; the active-general-classifier.json path used for the
    /// bundled-candidate check is built under it.
    /// </summary>
    private readonly string _generalStateRoot;
    /// <summary>
    /// Approval manifest for the base package; it is also hashed into each last-known-good version.
    /// </summary>
    private readonly string _baseApprovalPath;
    private readonly string _candidateApprovalPath;

    public GeneralClassifierPackageManager(string localRoot, string baseApprovalPath, string candidateApprovalPath)
    {
        // Only localRoot is checked here; a null approval path throws ArgumentNullException from
        // Path.GetFullPath below, and an empty one throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);
        _stateRoot = Path.Combine(Path.GetFullPath(localRoot), "model-state");
        // Both state roots are siblings under the same absolute localRoot, for example "data"
        // gives "<cwd>/data/model-state" and "<cwd>/data/general-classifier-state".
        _generalStateRoot = Path.Combine(Path.GetFullPath(localRoot), "general-classifier-state");
        _baseApprovalPath = Path.GetFullPath(baseApprovalPath);
        _candidateApprovalPath = Path.GetFullPath(candidateApprovalPath);
    }

    /// <summary>
    /// Re-verifies the base package on every call so a known-good fallback always exists before the
    /// active classifier is touched. A stored active model, including one chosen by Replace or
    /// RollbackToLastKnownGood, stays active.
    /// </summary>
    public GeneralClassifierModelInfo LoadOrActivateBundled(string basePackageRoot, string bundledCandidateRoot)
    {
        var baseStore = new ModelPackageActivationStore(_stateRoot, _baseApprovalPath);
        var remoteBase = baseStore.Activate(basePackageRoot);
        var lastKnownGood = VerifiedGeneralClassifierVersion.FromBasePackage(remoteBase, _baseApprovalPath);

        var generalStore = new GeneralClassifierActivationStore(_generalStateRoot);
        var activeStatePath = Path.Combine(_generalStateRoot, "active-general-classifier.json");
        // The candidate is loaded and checked before the branch, so this load runs even when
        // stored state makes the candidate unused.
        var candidate = GeneralClassifierPackageLoader.Load(bundledCandidateRoot, _candidateApprovalPath);
        VerifiedGeneralClassifierVersion active;
        // Only the file's presence is tested here; its contents are left to LoadActiveOrRollback.
        if (File.Exists(activeStatePath))
        {
            active = generalStore.LoadActiveOrRollback(lastKnownGood);
        }
        else
        {
            active = generalStore.Activate(candidate, lastKnownGood).ActiveVersion;
        }

        return ToInfo(active);
    }

    /// <summary>
    /// Same base re-verification, but it never activates a candidate; it only loads the stored
    /// active version or falls back to last-known-good.
    /// </summary>
    public GeneralClassifierModelInfo ValidateActive(string basePackageRoot)
    {
        var baseStore = new ModelPackageActivationStore(_stateRoot, _baseApprovalPath);
        var remoteBase = baseStore.Activate(basePackageRoot);
        var lastKnownGood = VerifiedGeneralClassifierVersion.FromBasePackage(remoteBase, _baseApprovalPath);
        return ToInfo(new GeneralClassifierActivationStore(_generalStateRoot).LoadActiveOrRollback(lastKnownGood));
    }

    public GeneralClassifierModelInfo Replace(string basePackageRoot, string candidatePackageRoot)
    {
        var baseStore = new ModelPackageActivationStore(_stateRoot, _baseApprovalPath);
        var remoteBase = baseStore.Activate(basePackageRoot);
        var lastKnownGood = VerifiedGeneralClassifierVersion.FromBasePackage(remoteBase, _baseApprovalPath);
        // Unlike the bundled path, this activates the candidate whether or not active state
        // already exists.
        var candidate = GeneralClassifierPackageLoader.Load(candidatePackageRoot, _candidateApprovalPath);
        return ToInfo(new GeneralClassifierActivationStore(_generalStateRoot).Activate(candidate, lastKnownGood).ActiveVersion);
    }

    public GeneralClassifierModelInfo RollbackToLastKnownGood(string basePackageRoot)
    {
        var baseStore = new ModelPackageActivationStore(_stateRoot, _baseApprovalPath);
        var remoteBase = baseStore.Activate(basePackageRoot);
        var lastKnownGood = VerifiedGeneralClassifierVersion.FromBasePackage(remoteBase, _baseApprovalPath);
        return ToInfo(new GeneralClassifierActivationStore(_generalStateRoot).RollbackToV77(lastKnownGood));
    }

    /// <summary>
    /// Same choice as LoadOrActivateBundled, but it returns the full verified version, including
    /// label map path and manifest hashes, instead of the flattened info.
    /// </summary>
    public VerifiedGeneralClassifierVersion ResolveForRecognition(string basePackageRoot, string bundledCandidateRoot)
    {
        var baseStore = new ModelPackageActivationStore(_stateRoot, _baseApprovalPath);
        var remoteBase = baseStore.Activate(basePackageRoot);
        var lastKnownGood = VerifiedGeneralClassifierVersion.FromBasePackage(remoteBase, _baseApprovalPath);
        var generalStore = new GeneralClassifierActivationStore(_generalStateRoot);
        var activeStatePath = Path.Combine(_generalStateRoot, "active-general-classifier.json");
        var candidate = GeneralClassifierPackageLoader.Load(bundledCandidateRoot, _candidateApprovalPath);
        // Only a missing state activates the bundled candidate; a stored active model is loaded
        // or rolled back.
        if (!File.Exists(activeStatePath))
        {
            return generalStore.Activate(candidate, lastKnownGood).ActiveVersion;
        }

        return generalStore.LoadActiveOrRollback(lastKnownGood);
    }

    private static GeneralClassifierModelInfo ToInfo(VerifiedGeneralClassifierVersion active)
    {
        return new GeneralClassifierModelInfo(
            active.PackageId,
            active.Model.ArtifactId,
            active.Model.ClassCount,
            active.Model.SizeBytes,
            active.Model.Sha256,
            active.LabelMapSha256,
            active.PackageRoot);
    }
}
