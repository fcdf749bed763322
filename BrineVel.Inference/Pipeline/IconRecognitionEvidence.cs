namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Per-detection reference-icon similarity evidence: the best
/// candidate's cosine score plus its margin over the runner-up
/// candidate.
/// </summary>
/// <param name="Name">The best candidate's catalogue name.</param>
/// <param name="Score">The best candidate's cosine score.</param>
/// <param name="RunnerUpScore">The runner-up candidate's cosine
/// score.</param>
/// <param name="Rarity">The best candidate's rarity ordinal.</param>
public sealed record IconRecognitionEvidence(
    string Name,
    float Score,
    float RunnerUpScore,
    int? Rarity)
{
    /// <summary>
    /// How far the best candidate's cosine score sits above the
    /// runner-up candidate's.
    /// </summary>
    public float Margin => Score - RunnerUpScore;
}
