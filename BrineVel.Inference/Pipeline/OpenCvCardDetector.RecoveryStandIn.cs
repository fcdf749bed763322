using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

/// <summary>
/// Stand-in: the recovery pass (DetectRecoveryDiagnostics in OpenCvCardDetector.RecoveryPass.cs,
/// with the compact recovery of OpenCvCardDetector.CompactRecovery.cs) is not in the build (see README). Here it
/// recovers nothing and says so in its status, so the recovery modes return the main pass's cards.
/// </summary>
public sealed partial class OpenCvCardDetector
{
    internal static OpenCvRecoveryDiagnostics DetectRecoveryDiagnostics(
        Mat image,
        Mat edges,
        Mat gx,
        Mat gy,
        double cell,
        IReadOnlyList<Rect> reserved,
        bool compactRecoveryDiagnostics = false,
        double verticalRecoveryScale = 1,
        double horizontalRecoveryScale = 1) =>
        new(OpenCvRecoveryMode.Disabled, Array.Empty<OpenCvCard>(), 0, 0, 0, 0, false, 0) { Status = "skipped-recovery-not-built" };
}
