/*
 * Defines the value types that describe a captured frame and the item labels found in it. These
 * are a frame id built from a random Guid, a string target id, two rectangles (viewport and label
 * bounds) with derived right and bottom edges, a normalized title anchor, and the Label record
 * that bundles them with price and stack data. Each geometry type checks itself only when
 * EnsureValid is called. Constructing one never throws.
 */
using System;
using System.Text.Json;

namespace BrineVel.Core;

public readonly record struct FrameId(Guid Value)
{
    /// <summary>
    /// Each call wraps a fresh Guid.NewGuid(), so ids never repeat in practice. default(FrameId)
    /// holds Guid.Empty instead.
    /// </summary>
    public static FrameId New()
    {
        return new(Guid.NewGuid());
    }
}

public readonly record struct TargetId(string Value)
{
    public override string ToString()
    {
        return Value;
    }
}

public readonly record struct Viewport(double Left, double Top, double Width, double Height)
{
    /// <summary>
    /// Edges are computed on each read, not stored. For example, Left 10 and Width 30 give Right
    /// 40.
    /// </summary>
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    public void EnsureValid()
    {
        // Only size is checked, so negative Left or Top values pass.
        if (Width <= 0 || Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Width), "视口宽度和高度必须为正数。");
        }
    }
}

public readonly record struct LabelBounds(
    double Left,
    double Top,
    double Width,
    double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;

    public void EnsureValid()
    {
        if (Width <= 0 || Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Width), "标签宽度和高度必须为正数。");
        }
    }
}

public readonly record struct LabelAnchor(
    double NormalizedX,
    double NormalizedY)
{
    public void EnsureValid()
    {
        // Non-finite values are rejected before the range test. Both ends are inclusive: 0 and 1.0
        // pass, while 1.0001 or -0.01 throw.
        if (
            !double.IsFinite(NormalizedX)
            || !double.IsFinite(NormalizedY)
            || NormalizedX is < 0 or > 1
            || NormalizedY is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(NormalizedX),
                "标签锚点必须位于物资框归一化范围内。");
        }
    }
}

/// <summary>
/// Only Name and Bounds are required; Confidence defaults to 1.0 and Source to "unspecified". The
/// record itself runs no EnsureValid on its parts.
/// </summary>
public sealed record Label(
    string Name,
    LabelBounds Bounds,
    string? ReferencePrice = null,
    double Confidence = 1.0,
    string Source = "unspecified",
    bool IsUncertain = false,
    string? StableItemId = null,
    PriceEvidence? PriceEvidence = null,
    string? PhysicalItemId = null,
    LabelAnchor? TitleAnchor = null,
    bool UsesUnitPrice = false,
    int? StackQuantity = null,
    int? OccupiedCells = null);
