using BrineVel.Inference.Runtime;

namespace BrineVel.Inference.ModelPackages;

/// <summary>通用分类器 CPU 与 DirectML 兼容性验证结果。</summary>
public sealed record GeneralClassifierCompatibilityResult(
    System.Collections.Immutable.ImmutableArray<int> TestedBatchSizes,
    int ComparedSamples,
    int Top1Matches,
    int Top5OrderMatches,
    double MaximumAbsoluteDelta,
    InferenceProvider DirectMlActiveProvider);
