/*
 * Holds one verified general classifier version: package identity and root, package and approval
 * manifest hashes, label map path and hash, and the model artifact. Its constructor is internal.
 * FromBasePackage builds the last-known-good version from a verified base package.
 */
using System;

namespace BrineVel.Inference.ModelPackages;

public sealed class VerifiedGeneralClassifierVersion
{
    internal VerifiedGeneralClassifierVersion(
        string packageId,
        string packageRoot,
        string packageManifestSha256,
        string approvalManifestSha256,
        string labelMapPath,
        string labelMapSha256,
        VerifiedModelArtifact model)
    {
        PackageId = packageId;
        PackageRoot = packageRoot;
        PackageManifestSha256 = packageManifestSha256;
        ApprovalManifestSha256 = approvalManifestSha256;
        LabelMapPath = labelMapPath;
        LabelMapSha256 = labelMapSha256;
        Model = model;
    }

    public string PackageId { get; }

    public string PackageRoot { get; }

    public string PackageManifestSha256 { get; }

    public string ApprovalManifestSha256 { get; }

    public string LabelMapPath { get; }

    public string LabelMapSha256 { get; }

    public VerifiedModelArtifact Model { get; }

    /// <summary>
    /// Derives the last-known-good version. The artifact must be a classify model whose id ends in
    /// "-onnx-dynamic", because the label map name is taken from the id.
    /// </summary>
    public static VerifiedGeneralClassifierVersion FromBasePackage(
        VerifiedModelPackage package,
        string approvalManifestPath,
        string artifactId = "general-cls-v77-onnx-dynamic")
    {
        ArgumentNullException.ThrowIfNull(package);
        var model = package.GetModel(artifactId);
        if (model.Task != ModelTask.Classify)
        {
            throw new ModelPackageException("LKG 通用分类器不是 classify 模型。");
        }

        // The suffix check keeps the slice on the next line in range and ties each artifact to a
        // matching label map.
        if (!artifactId.EndsWith("-onnx-dynamic", StringComparison.Ordinal))
        {
            throw new ModelPackageException("LKG 通用分类器 artifact_id 无法绑定类别表。");
        }

        // For the default id "general-cls-v77-onnx-dynamic", the suffix is stripped and the path
        // becomes "labels/general-cls-v77.json".
        var labelMap = package.GetFile("labels/" + artifactId[..^"-onnx-dynamic".Length] + ".json");
        // The approval hash is read from the file at call time, while the label map path and hash
        // come from the package file entry.
        return new VerifiedGeneralClassifierVersion(
            package.PackageId,
            package.RootPath,
            package.PayloadManifestSha256,
            GeneralClassifierPackageLoader.ComputeSha256File(approvalManifestPath),
            labelMap.FullPath,
            labelMap.Sha256,
            model);
    }
}
