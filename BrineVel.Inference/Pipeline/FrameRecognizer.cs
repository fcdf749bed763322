/*
 * Declares the shared contracts of frame recognition: interfaces for the parts that detect,
 * classify, icon-match and locate headers or regions in captured frames, plus enums that record
 * where an inventory candidate came from, how two candidates relate, why one was rejected, which
 * source proposed a name, the page gate's state and the OpenCV recovery mode. Nothing here holds
 * state or logic, so each implementation decides call order and lifetime.
 */
using System.Collections.Immutable;
using BrineVel.Core;
using BrineVel.Inference.Postprocessing;
using BrineVel.Recognition;
using OpenCvSharp;

namespace BrineVel.Inference.Pipeline;

public enum InventoryCandidateOrigin
{
    Detector = 0,
    SupplementalGrid = 1,
    OpenCvCard = 2
}

public interface IFrameChangeWakeup
{
    bool CanWakeForCaptureChange { get; }
    TimeSpan ChangedMinimumFrameInterval { get; }
}

public interface IFrameRecognitionCadence
{
    TimeSpan SuggestedMinimumFrameInterval { get; }
}

public enum CandidateRejectionReason
{
    None = 0,
    CurrentIdentityUnverified = 1,
    NoEvidenceMetFrozenThresholds = 2,
    InsufficientSupplementalEvidence = 3,
    InsufficientCrossModalEvidence = 4,
    UnsupportedAmmoVariant = 5,
    ConflictingFrameAmmoVariant = 6
}

public enum InventoryCandidateRelationKind
{
    Overlap = 0,
    Contains = 1,
    ContainedBy = 2,
    Adjacent = 3
}

public interface IFrameRecognizer : IDisposable
{
    LabelFrame Recognize(CapturedFrame frame);
    FrameRecognitionStatistics LastStatistics { get; }
}

public interface IItemDetector : IDisposable
{
    /// <summary>
    /// Takes raw BGRA pixels, where stride is the byte length of one row and can exceed width × 4
    /// if rows are padded. For example, a width of 100 needs a stride of at least 400.
    /// </summary>
    IReadOnlyList<YoloDetection> Detect(ReadOnlyMemory<byte> bgra, int width, int height, int stride);
}

public interface IItemClassifier : IDisposable
{
    IReadOnlyList<IReadOnlyList<ClassificationResult>> Classify(IReadOnlyList<BgraImage> images);
}

public interface IItemIconMatcher
{
    /// <summary>
    /// The rarity hint can be left out, in which case it is null.
    /// </summary>
    IconRecognitionEvidence Match(BgraImage image, int? rarity = null);
}

public interface IInventoryPageHeaderDetector : IDisposable
{
    InventoryPageHeaderMatch Detect(CapturedFrame frame);
}

public enum InventoryPageGateState
{
    Waiting = 0,
    Confirming = 1,
    Recognizing = 2,
    HeaderTemporarilyMissing = 3,
    Faulted = 4
}

internal interface ISafeBoxRegionDetector : IDisposable
{
    Rect? Detect(Mat normalizedCaptionStrip);
}

public enum RecognitionCandidateSource
{
    OcrExact = 0,
    OcrAlias = 1,
    OcrAmmo = 2,
    TargetClassifier = 3,
    GeneralClassifier = 4,
    OcrSubsequence = 5
}

public enum OpenCvRecoveryMode
{
    Disabled = 0,
    Shadow = 1,
    Enabled = 2,
    RepairFragments = 3
}
