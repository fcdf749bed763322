/*
 * Immutable value records describe an overlay drawn over a target window: a snapshot of the
 * window's state, where each label and its optional price text go, and a plan that groups the
 * labels with the target's bounds, DPI and monitor.
 */
using BrineVel.Core;

namespace BrineVel.Platform.Windows;

public readonly record struct OverlayTargetSnapshot(
    TargetId TargetId,
    WindowRect PhysicalBounds,
    uint Dpi,
    string MonitorId,
    bool IsVisible,
    bool IsMinimized,
    bool IsClosed)
{
    /// <summary>
    /// True only when the window is open, visible, not minimized, has nonzero DPI, width and
    /// height, and a non-blank monitor id.
    /// </summary>
    public bool CanPresent =>
        !IsClosed &&
        IsVisible &&
        !IsMinimized &&
        Dpi > 0 &&
        PhysicalBounds.Width > 0 &&
        PhysicalBounds.Height > 0 &&
        !string.IsNullOrWhiteSpace(MonitorId);
}

public readonly record struct OverlayLabelLayout(
    string Text,
    double Left,
    double Top,
    double Width,
    double Height,
    double FontSize = 11,
    double TextWidth = 0,
    double TextHeight = 0,
    double MaximumTextWidth = 0,
    string? PhysicalItemId = null,
    double ItemLeft = 0,
    double ItemTop = 0,
    bool WasPositionAdjusted = false,
    OverlayPriceLayout? Price = null)
{
    /// <summary>
    /// Set through an initializer; "unspecified" when none is given.
    /// </summary>
    public string Source { get; init; } = "unspecified";
}

public readonly record struct OverlayPriceLayout(
    string Text,
    OverlayPriceTone Tone,
    double Left,
    double Top,
    double FontSize,
    double TextWidth,
    double TextHeight);

public readonly record struct OverlayLayoutPlan(
    WindowRect TargetBounds,
    uint Dpi,
    string MonitorId,
    IReadOnlyList<OverlayLabelLayout> Labels)
{
    public OverlayRenderScale? RenderingScale { get; init; }

    /// <summary>
    /// Prefers the render scale's Y factor; otherwise DPI over 96, so 144 DPI gives 1.5.
    /// </summary>
    public double PixelsPerDip => RenderingScale?.Y ?? Dpi / 96d;
}
