using BrineVel.Inference.Runtime;

namespace BrineVel.Inference.ModelPackages;

/// <summary>兼容性证明通过后产生的激活结果。</summary>
public sealed record GeneralClassifierActivationResult(
    VerifiedGeneralClassifierVersion ActiveVersion,
    GeneralClassifierCompatibilityResult Compatibility);
