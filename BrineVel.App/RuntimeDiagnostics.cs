/*
 * Defines two closed value sets: three severities and a list of event kinds grouped by name prefix
 * into areas such as account, model, recognition, capture, overlay, price and map.
 */
using System.Windows;
using BrineVel.Platform.Windows;
using BrineVel.ClientObservability;

namespace BrineVel.App;

internal enum RuntimeLogLevel
{
    /// <summary>
    /// Implicit values run 0, 1, 2 from Info to Error, so numeric comparisons follow this
    /// declaration order.
    /// </summary>
    Info,
    Warning,
    Error
}

internal enum RuntimeLogEvent
{
    /// <summary>
    /// Members are numbered implicitly in declaration order, so inserting one shifts the integer
    /// value of every later member.
    /// </summary>
    ApplicationStarted,
    ApplicationExit,
    ApplicationUnhandled,
    ApplicationUnobserved,
    AccountState,
    AccountRestore,
    AccountOperationFailed,
    AccountRequest,
    SecurityInvalidated,
    ModelConfiguration,
    ModelPreparation,
    ModelRestoreStarted,
    ModelRestoreCompleted,
    ModelDownloadStarted,
    ModelDownloadCompleted,
    ModelPackageVerified,
    ModelSessionReady,
    ModelOperationFailed,
    InferenceDevice,
    RecognitionRequested,
    RecognitionState,
    RecognitionAvailability,
    RecognitionPageState,
    RecognitionMetrics,
    RecognitionFailed,
    RecognitionMemoryReleased,
    CaptureStarted,
    CaptureStopped,
    CaptureState,
    CaptureFailed,
    CaptureRecoveryRequested,
    OverlayCreated,
    OverlayVisibility,
    OverlayCleared,
    OverlayFailed,
    OverlayGeometry,
    PriceState,
    PriceSyncStarted,
    PriceSyncCompleted,
    PriceFailed,
    HotkeyFailed,
    SettingsFailed,
    ResourceCleanupFailed,
    DiagnosticsExportStarted,
    DiagnosticsExported,
    DiagnosticsFailed,
    ClientObservation,
    ApplicationToolCheck,
    CapturePageDetection,
    MapAlignment,
    MapDisplayMode,
    MapSession
}
