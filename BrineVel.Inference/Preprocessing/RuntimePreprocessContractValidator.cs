using System.Collections.Immutable;
using BrineVel.Inference.ModelPackages;

namespace BrineVel.Inference.Preprocessing;

/// <summary>
/// Checks that the preprocessing a runtime-map declares for a model is the one this code performs.
/// Packages loaded without a runtime-map declare none and pass.
/// </summary>
public static class RuntimePreprocessContractValidator
{
    /// <summary>
    /// These ids are compared ordinally, so case and spelling must match the runtime-map exactly.
    /// </summary>
    public const string DetectorContract = "yolo-auto-letterbox";
    public const string ClassifierContract = "classifier-128";

    /// <summary>The steps each contract stands for, in the order the preprocessors run them.</summary>
    internal static readonly ImmutableDictionary<string, ImmutableArray<string>> Steps = new Dictionary<string, ImmutableArray<string>>(StringComparer.Ordinal)
    {
        [DetectorContract] = ["bgra-to-rgb", "letterbox-114-multiple-32", "scale-1/255", "nchw"],
        [ClassifierContract] = ["bgra-to-rgb", "resize-128x128", "scale-1/255", "nchw"],
        ["rapidocr-detection"] = ["limit-side-2000-30", "round-multiple-32", "pad-wide", "bgr-imagenet-normalize", "nchw"],
        ["rapidocr-recognition"] = ["bgra-to-bgr", "resize-height-48", "normalize-0.5", "pad-right-zero", "nchw"],
        ["rapidocr-orientation"] = ["bgra-to-bgr", "resize-48x192", "normalize-0.5", "pad-right-zero", "nchw"],
    }.ToImmutableDictionary(StringComparer.Ordinal);

    public static void ValidateFile(string contractId, VerifiedPackageFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        Validate(contractId, file.PreprocessContract, file.PreprocessSteps, file.RelativePath);
    }

    public static void ValidateModel(VerifiedModelArtifact model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Every task other than Detect is checked against the classifier contract.
        Validate(model.Task == ModelTask.Detect ? DetectorContract : ClassifierContract, model.PreprocessContract, model.PreprocessSteps, model.ArtifactId);
    }

    private static void Validate(string expected, string? declared, ImmutableArray<string> steps, string description)
    {
        // The check is skipped only when both parts are absent. A contract with no steps, or steps
        // with no contract, fails below.
        if (declared is null && steps.IsDefaultOrEmpty)
            return;
        // Steps must match in content and order. expected must be a key of Steps, or the indexer
        // throws KeyNotFoundException.
        if (!string.Equals(declared, expected, StringComparison.Ordinal) || !steps.SequenceEqual(Steps[expected], StringComparer.Ordinal))
            throw new ModelPackageException($"预处理契约与运行时实现不一致：{description}，期望 {expected}");
    }
}
