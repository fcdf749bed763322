using System.Collections.Immutable;

namespace BrineVel.Inference.ModelPackages;

/// <summary>
/// Binds the verified runtime artifacts consumed by the production recognition pipeline to their
/// exact load contracts.
/// </summary>
public sealed record WindowsRecognitionRuntimeBindings(
    WindowsRecognitionModelBinding UiDetector,
    WindowsRecognitionModelBinding TargetClassifier,
    WindowsRecognitionModelBinding GeneralClassifier,
    string RapidOcrDetectionArtifactId,
    string RapidOcrRecognitionArtifactId,
    string RapidOcrOrientationArtifactId,
    string RapidOcrConfigurationArtifactId,
    ImmutableDictionary<string, WindowsRuntimeArtifactBinding>? ArtifactBindings = null);
