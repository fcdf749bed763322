/*
 * Fixed YOLO post-processing limits: confidence cutoffs, an IoU threshold and a cap on detections.
 */
namespace BrineVel.Inference.Postprocessing;

public static class MacV77YoloContract
{
    public const float ConfidenceThreshold        = 0.25f;
    public const float ExportEquivalenceConfidenceThreshold = 0.05f;
    public const float IouThreshold               = 0.70f;
    public const int   MaximumDetections          = 300;

}
