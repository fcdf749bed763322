namespace BrineVel.Inference.Postprocessing;

/// <summary>
/// One classifier class with its probability; result lists are ordered best first.
/// </summary>
public sealed record ClassificationResult(string Name, float Confidence);
